// Stand-in for the language's runtime library (Mpl.Run), written from its callers.
using System.Reflection;
using System.Reflection.Emit;

namespace Mpl.Run
{
    /// <summary>A primitive's inline code.</summary>
    public class Code
    {
        readonly OpCode[] body, begArg, endArg;
        /// <summary>Builds inline code.</summary>
        public Code(OpCode[] body, OpCode[] begArg, OpCode[] endArg) { this.body = body; this.begArg = begArg; this.endArg = endArg; }
        /// <summary>Emits the body opcodes.</summary>
        public void EmitCode(ILGenerator il) { foreach (var op in body) il.Emit(op); }
        /// <summary>Emits begArg[i] before argument i.</summary>
        public void BegArg(ILGenerator il, int i) { if (i < begArg.Length && begArg[i] != OpCodes.Nop) il.Emit(begArg[i]); }
        /// <summary>Emits endArg[i] after argument i.</summary>
        public void EndArg(ILGenerator il, int i) { if (i < endArg.Length && endArg[i] != OpCodes.Nop) il.Emit(endArg[i]); }
    }

    /// <summary>A primitive table entry.</summary>
    public class Primitive
    {
        public string m_name;
        public MethodInfo m_method;
        public string m_foreign;
        public OpCode[] m_opcodes;
        public Code m_code;
        public static readonly MethodInfo m_stelem_vec = typeof(Primitive).GetMethod("StelemVec");
        public static readonly Primitive[] Table =
        {
            new Primitive("iadd", typeof(Primitive).GetMethod("IAdd"), null, new[] { OpCodes.Add }, null),
            new Primitive("isub", typeof(Primitive).GetMethod("ISub"), null, new[] { OpCodes.Sub }, null),
            new Primitive("imul", typeof(Primitive).GetMethod("IMul"), null, new[] { OpCodes.Mul }, null),
            new Primitive("ilt", typeof(Primitive).GetMethod("ILt"), null, new[] { OpCodes.Clt }, null),
            new Primitive("dadd", typeof(Primitive).GetMethod("DAdd"), null, null, new Code(new[] { OpCodes.Add }, new OpCode[0], new[] { OpCodes.Conv_R8, OpCodes.Conv_R8 })),
            new Primitive("cadd", typeof(Primitive).GetMethod("CAdd"), null, null, null),
            new Primitive("sqrt", null, "System.Math.Sqrt", null, null),
            new Primitive("ineg", typeof(Primitive).GetMethod("INeg"), null, null, new Code(new[] { OpCodes.Sub }, new[] { OpCodes.Ldc_I4_0 }, new OpCode[0])),
        };

        /// <summary>Builds a table entry.</summary>
        public Primitive(string name, MethodInfo method, string foreign, OpCode[] opcodes, Code code)
        { m_name = name; m_method = method; m_foreign = foreign; m_opcodes = opcodes; m_code = code; }
        /// <summary>Stores value into record[index].</summary>
        public static void StelemVec(object value, object[] record, int index) { record[index] = value; }
        /// <summary>a + b.</summary>
        public static int IAdd(int a, int b) => a + b;
        /// <summary>a - b.</summary>
        public static int ISub(int a, int b) => a - b;
        /// <summary>a * b.</summary>
        public static int IMul(int a, int b) => a * b;
        /// <summary>a &lt; b.</summary>
        public static bool ILt(int a, int b) => a < b;
        /// <summary>a + b.</summary>
        public static double DAdd(double a, double b) => a + b;
        /// <summary>a + b.</summary>
        public static NumVal CAdd(NumVal a, NumVal b) => a + b;
        /// <summary>0 - a.</summary>
        public static int INeg(int a) => -a;
    }
}
