// Stand-in for the language's runtime library (Mpl.Run), written from its callers.
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Mpl.Run
{
    /// <summary>A curried function value of known arity.</summary>
    public class Function
    {
        readonly Delegate d;
        readonly MethodBase m;
        readonly object clo;
        readonly bool hasClo;
        readonly int arity;
        readonly object[] held = new object[0];

        public const int MaxArgs = 4;
        public static readonly ConstructorInfo FcnCtor = typeof(Function).GetConstructor(new[] { typeof(Delegate), typeof(int) });
        public static readonly ConstructorInfo MethCtor = typeof(Function).GetConstructor(new[] { typeof(RuntimeMethodHandle), typeof(int) });

        /// <summary>A delegate taking arity arguments.</summary>
        public Function(Delegate d, int arity) { this.d = d; this.arity = arity; }
        /// <summary>A delegate taking clo then arity-1 arguments.</summary>
        public Function(Delegate d, object clo, int arity) { this.d = d; this.clo = clo; hasClo = true; this.arity = arity - 1; }
        /// <summary>A static method taking arity arguments.</summary>
        public Function(RuntimeMethodHandle m, int arity) { this.m = MethodBase.GetMethodFromHandle(m); this.arity = arity; }
        /// <summary>A static method taking clo then arity arguments.</summary>
        public Function(RuntimeMethodHandle m, int arity, object clo) { this.m = MethodBase.GetMethodFromHandle(m); this.clo = clo; hasClo = true; this.arity = arity; }
        Function(Function f, object[] held) { d = f.d; m = f.m; clo = f.clo; hasClo = f.hasClo; arity = f.arity; this.held = held; }

        /// <summary>The (Delegate, object, int) constructor.</summary>
        public static ConstructorInfo CloCtor(Type closureType) => typeof(Function).GetConstructor(new[] { typeof(Delegate), typeof(object), typeof(int) });
        /// <summary>The (RuntimeMethodHandle, int, object) constructor.</summary>
        public static ConstructorInfo InstMethCtor(Type closureType) => typeof(Function).GetConstructor(new[] { typeof(RuntimeMethodHandle), typeof(int), typeof(object) });
        /// <summary>The Apply overload for that many arguments.</summary>
        public static MethodInfo GetCallMethod(Type returnType, Type[] parameters) =>
            typeof(Function).GetMethod("Apply", parameters.Length > MaxArgs ? new[] { typeof(object[]) } : Array.ConvertAll(parameters, _ => typeof(object)));

        /// <summary>Applies to no arguments.</summary>
        public object Apply() => Call(new object[0]);
        /// <summary>Applies to one argument.</summary>
        public object Apply(object a0) => Call(new[] { a0 });
        /// <summary>Applies to two arguments.</summary>
        public object Apply(object a0, object a1) => Call(new[] { a0, a1 });
        /// <summary>Applies to three arguments.</summary>
        public object Apply(object a0, object a1, object a2) => Call(new[] { a0, a1, a2 });
        /// <summary>Applies to four arguments.</summary>
        public object Apply(object a0, object a1, object a2, object a3) => Call(new[] { a0, a1, a2, a3 });
        /// <summary>Applies to any number of arguments.</summary>
        public object Apply(object[] args) => Call(args);

        object Call(object[] args)
        {
            var all = new object[held.Length + args.Length];
            held.CopyTo(all, 0);
            args.CopyTo(all, held.Length);
            if (all.Length < arity) return new Function(this, all);
            var full = new object[arity + (hasClo ? 1 : 0)];
            if (hasClo) full[0] = clo;
            Array.Copy(all, 0, full, hasClo ? 1 : 0, arity);
            object r = null;
            try { r = d != null ? d.DynamicInvoke(full) : m.Invoke(null, full); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            if (all.Length == arity) return r;
            var rest = new object[all.Length - arity];
            Array.Copy(all, arity, rest, 0, rest.Length);
            return ((Function)r).Call(rest);
        }
    }

    /// <summary>Delegate type helpers.</summary>
    public static class Delegates
    {
        /// <summary>The Func/Action type for that signature.</summary>
        public static Type ParameterTypesToDelegateType(Type returnType, Type[] parameters)
        {
            var t = new Type[parameters.Length + 1];
            parameters.CopyTo(t, 0);
            t[parameters.Length] = returnType;
            return Expression.GetDelegateType(t);
        }
        /// <summary>That delegate type's (object, IntPtr) constructor.</summary>
        public static ConstructorInfo ParameterTypesToDelegateCtor(Type returnType, Type[] parameters) =>
            ParameterTypesToDelegateType(returnType, parameters).GetConstructor(new[] { typeof(object), typeof(IntPtr) });
    }
}
