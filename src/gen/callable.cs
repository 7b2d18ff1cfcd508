namespace gen {

using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using Mpl.Run;
using Hex;

#pragma warning disable 209
#pragma warning disable 219
#pragma warning disable 414

/// <summary>
/// Base for anything that can be used as a function value. The function and delegate objects are
/// built on demand and cached in m_function and m_delegate.
/// </summary>
internal abstract class Callable: MetaObj {
#pragma warning disable 169
   /* Invariants for callables .....
     If Clo() is null then we want nothing.  Callables are created on
     demand and become part of the closure when needed.
     Every Callable can yield an MplFunction.
    */
    private gen.IlAsm  m_ilasm;
    protected MetaObj  m_delegate;
    protected MetaObj  m_function;
    protected MethodInfo m_method;
    protected System.Type[] m_method_params;
    protected System.Type[] m_delegate_params;
#pragma warning restore 169

    public unsafe Callable(IlEmit e, void* f) : base(f) { m_ilasm = e.IlAssembler(); }

    public Callable(gen.IlAsm ilasm, string nm) : base(nm) { m_ilasm = ilasm; }

    public unsafe Callable(gen.IlAsm ilasm, void* v) : base(v) { m_ilasm = ilasm; }

    public Callable(string nm, MethodInfo mi) : base(nm) { m_method = mi; }

    /// <summary>
    /// When may_emit is true, the method may be emitted so that a MethodInfo can be returned.
    /// EmitDelegateValue and EmitFunctionValue always pass true.
    /// </summary>
    public abstract MethodInfo GetMethod(bool may_emit);
    public abstract System.Type ReturnType();
    public abstract System.Type[] MplParameterTypes();
    public abstract override int Arity();

    // Can be called on a user Cadr closure or a module closure;
    public unsafe IlAsm IlAssembler()
    { return ((m_ilasm == null)?((IlAsm)((GCHandle)new System.IntPtr(*(int *)((byte *)Module1.currentProxy + 8))).Target):m_ilasm); }

    public MetaObj Function() { return m_function; }
    // The callable may be instance bound.
    public MetaObj Delegate() { return m_delegate; }

    // Each of the following defines the appropriate object if it doesn't exist yet
    public virtual MetaObj DelegateValue() {
        // Kind 0 asks the closure for the delegate object and kind 1 for the function object. The
        // result is cached, so the closure is asked only until it returns something non-null.
        MetaObj v = m_delegate;
        if (v != null) return v;
        v = Clo().DefineFunctionValue(this, 0);
        m_delegate = v;
        return v;
    }

    public virtual MetaObj FunctionValue() {
        MetaObj v = m_function;
        if (v != null) return v;
        v = Clo().DefineFunctionValue(this, 1);
        m_function = v;
        return v;
    }

    public override bool ModuleScope() { return true; }

    public override void LdVal(gen.IlEmit emit) { LdFunction(emit); }

    /// <summary>
    /// When the expected parameter count differs from the arity, the whole function value is passed
    /// instead of the bare closure.
    /// </summary>
    public override void LdFuncArg(gen.IlEmit emit, System.Type return_type, System.Type[] parameters)
    {   if (this.Arity() != parameters.Length) {
            LdVal(emit);
            // Above maxargs the callee takes its arguments in an object array, so an empty array
            // of that length follows. For example, 5 parameters push a new object[5].
            if (parameters.Length > maxargs()) {
                emit.emit_word(parameters.Length);
                emit.emit_instr(OpCodes.Newarr, typeof(object));
            }
        }
        else LdClosure(emit);
    }

    /// <summary>
    /// Same fallback as IlAssembler: without its own assembler, the module closure of the
    /// module-wide assembler is used.
    /// </summary>
    public virtual unsafe Closure Clo() { return ((m_ilasm == null)?((IlAsm)((GCHandle)new System.IntPtr(*(int *)((byte *)Module1.currentProxy + 8))).Target):m_ilasm).ModuleClosure() ; }

    // For uniformity, where there are uses of mscorlib typeof(void)
    public virtual System.Type ClosureType() { return typeof(void); }

    //  Load the closure onto the stack.  If there is no closure return false;
    public virtual bool LdClosure(IlEmit emit) { return LdClosureRecord(emit); }

   // For scale and symbol values, there are no values.
    public virtual bool LdClosureRecord(IlEmit emit) {  return false; }

    // These methods define on-demand function, delegate, s-exprs if they are needed.

    public void LdFunction(IlEmit emit)
    {    MetaObj lhs = m_function;
         // A value cached earlier is reloaded rather than defined a second time.
         if (lhs != null) lhs.LdVal(emit);
        else {  lhs = Clo().DefineFunctionValue(this, 1);
                // The base Closure.DefineFunctionValue returns null. In that case the value is
                // built inline on the stack and nothing is cached, so each load emits the
                // construction again.
                if (lhs != null)
                    { lhs.LdVal(emit);
                    m_function = lhs;
                }
                else EmitFunctionValue(emit);
        }
    }

    /// <summary>
    /// Mirror of LdFunction for the delegate, using kind 0.
    /// </summary>
    public void LdDelegate(IlEmit emit)
    {    MetaObj lhs = m_delegate;
         if (lhs != null) lhs.LdVal(emit);
        else {  lhs = Clo().DefineFunctionValue(this, 0);
                if (lhs != null)
                    {   lhs.LdVal(emit);
                        m_delegate = lhs;
                    }
                else EmitDelegateValue(emit);
        }

    }

    public override object Invoke(object[] args) { IlAsm.Raise("not implemented"); return null; }

    public virtual void EmitDelegateValue(IlEmit emit)
    {    MethodInfo mi = GetMethod(true);
         // A null target with ldftn makes a delegate over a static method. Its signature comes
         // from DelegateParameterTypes.
         emit.emit_instr(OpCodes.Ldnull);               // dummy first argument
         emit.emit_instr(OpCodes.Ldftn, mi);
         emit.emit_instr(OpCodes.Newobj, GetDelegateCtor());
    }

    public virtual void EmitFunctionValue(gen.IlEmit emit)
    {    ConstructorInfo ci;
         // Small arities wrap a delegate. Larger ones are built from a method token, since no
         // delegate form is used beyond maxargs.
         if (Arity() <= maxargs())
           {
             LdDelegate(emit);
             // The closure record, if one was pushed, is part of the constructor arguments. The
             // count passed counts it as one more argument. For example, arity 2 with a closure
             // passes 3.
             bool clo_flag = LdClosureRecord(emit);
             emit.emit_word(this.Arity() + ((clo_flag)?1:0));
             if(clo_flag)  ci = Mpl.Run.Function.CloCtor(ClosureType());
             else ci = Mpl.Run.Function.FcnCtor;
             emit.emit_instr(OpCodes.Newobj, ci);
         }
         else {
             MethodInfo meth = GetMethod(true);
             emit.emit_instr(OpCodes.Ldtoken, meth);
             // Here the count is the plain arity. Only the choice of constructor depends on
             // whether a closure record was pushed.
             emit.emit_word(this.Arity());  // no need to check for void closure type we can do meths too
             if (LdClosureRecord(emit))
                ci = Mpl.Run.Function.InstMethCtor(ClosureType());
             else ci = Mpl.Run.Function.MethCtor;
             emit.emit_instr(OpCodes.Newobj, ci);
         }
    }

    /// <summary>
    /// Computed once from the closure and then cached. GetDelegateType and GetDelegateCtor fill the
    /// same cache.
    /// </summary>
    public System.Type[] DelegateParameterTypes()
    {    if (this.m_delegate_params == null)
             this.m_delegate_params = Clo().DelegateParameterTypes(this.MplParameterTypes());
         return this.m_delegate_params;
    }

    public System.Type[] MethodParameterTypes()
    {    if (this.m_method_params == null)
             this.m_method_params = Clo().MethodParameterTypes(this.MplParameterTypes());
         return this.m_method_params;
    }

    public System.Type GetDelegateType()
    {    if (this.m_delegate_params == null)
             this.m_delegate_params = Clo().DelegateParameterTypes(this.MplParameterTypes());
         return Delegates.ParameterTypesToDelegateType(ReturnType(), this.m_delegate_params);
    }

    public ConstructorInfo GetDelegateCtor()
    {    if (this.m_delegate_params == null)
             this.m_delegate_params = Clo().DelegateParameterTypes(this.MplParameterTypes());
         return Delegates.ParameterTypesToDelegateCtor(ReturnType(), this.m_delegate_params);
    }
}
};
