// Stand-in for the language's runtime library (Mpl.Run), written from its callers.
using System;
using System.Globalization;
using System.Reflection;

namespace Mpl.Run
{
    /// <summary>A complex number.</summary>
    public class NumVal
    {
        public readonly double Re, Im;
        public static readonly NumVal Zero = new NumVal(0, 0), One = new NumVal(1, 0);
        /// <summary>Builds re + im i.</summary>
        public NumVal(double re, double im) { Re = re; Im = im; }
        /// <summary>Complex sum.</summary>
        public static NumVal operator +(NumVal a, NumVal b) => new NumVal(a.Re + b.Re, a.Im + b.Im);
        /// <summary>Equality by value.</summary>
        public override bool Equals(object o) => o is NumVal n && n.Re == Re && n.Im == Im;
        /// <summary>Hash by value.</summary>
        public override int GetHashCode() => Re.GetHashCode() ^ (Im.GetHashCode() * 31);
        /// <summary>Text such as "1+2i".</summary>
        public override string ToString()
        {
            var c = CultureInfo.InvariantCulture;
            return Im == 0 ? Re.ToString(c) : Re.ToString(c) + (Im < 0 ? "-" : "+") + Math.Abs(Im).ToString(c) + "i";
        }
    }

    /// <summary>The runtime's exception.</summary>
    public class RuntimeError : Exception
    {
        public readonly int Tag;
        /// <summary>A runtime error with a message.</summary>
        public RuntimeError(string message) : base(message) { Tag = 0; }
        /// <summary>Rethrow of an inner exception at call site tag.</summary>
        public RuntimeError(Exception inner, int tag) : base(inner.Message, inner) { Tag = tag; }
    }

    /// <summary>A tagged data value.</summary>
    public class Data
    {
        public int Tag;
        public object[] Fields;
        /// <summary>Builds a data value.</summary>
        public Data(int tag, object[] fields) { Tag = tag; Fields = fields; }
    }

    /// <summary>Runtime support hooks.</summary>
    public static class Rts
    {
        public static int stack_depth;
        public static readonly FieldInfo StackDepth = typeof(Rts).GetField("stack_depth");
        /// <summary>Sets stack_depth to 0.</summary>
        public static void ResetStackDepth() { stack_depth = 0; }
        /// <summary>RuntimeError(string).</summary>
        public static ConstructorInfo ExceptionCtor() => typeof(RuntimeError).GetConstructor(new[] { typeof(string) });
        /// <summary>RuntimeError(Exception, int).</summary>
        public static ConstructorInfo RethrowCtor() => typeof(RuntimeError).GetConstructor(new[] { typeof(Exception), typeof(int) });
        /// <summary>Data.Tag.</summary>
        public static FieldInfo TagField() => typeof(Data).GetField("Tag");
    }
}
