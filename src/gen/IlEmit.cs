/*
 * Wraps an ILGenerator so that instructions are emitted only while the current point in the method
 * can be reached. After a return, branch, leave or throw, m_reachable is cleared, and the helpers
 * that check it emit nothing until a label is marked or an exception-block boundary sets it again.
 * The integer and index helpers pick the shortest CIL encoding for each value. When tracing is on,
 * calls record a call-site tag in a shared local. A protected flag stops tail-call prefixes from
 * being emitted.
 */
namespace gen {

using Mpl.Run;
using Hex;
using System;
using System.Reflection;
using System.Reflection.Emit;
#pragma warning disable 209
#pragma warning disable 219
#pragma warning disable 414

internal abstract class IlEmit: gen.Callable {

#pragma warning disable 169
    protected Closure  m_clo;
    protected ILGenerator  m_il;
    /// <summary>
    /// Whether the next instruction can be reached; when false, the guarded emit helpers emit
    /// nothing, so dead code after an unconditional transfer is never written.
    /// </summary>
    protected bool  m_reachable;
    /// <summary>
    /// When set, emit_call brackets each tagged call with stores to m_einfo_local.
    /// </summary>
    protected bool  m_tracing;
    /// <summary>
    /// Set while emitting inside a protected region; emit_tailcall checks it and skips the tail.
    /// prefix while it is set.
    /// </summary>
    protected bool  m_protected;

#pragma warning restore 169
    /// <summary>
    /// Local that holds the tag id of the call in progress while tracing; it is reset to zero after
    /// the call returns.
    /// </summary>
    protected MetaObj m_einfo_local;

    public const bool ProbeStack = true;

    /// <summary>
    /// Makes a child emitter that shares the parent's closure, generator, tracing and protected
    /// flags and trace local, but starts reachable.
    /// </summary>
    public unsafe IlEmit(void* f,
                   gen.IlEmit e): base(e, f)
    {
    m_clo = e.m_clo;
    m_il = e.m_il;
    m_reachable = true;
    m_tracing = e.m_tracing;
    m_protected = e.m_protected;
    m_einfo_local = e.m_einfo_local;
    }

    //  Covers DefineFunction and the inferior emitter allocator
    public IlEmit(string nm,
               gen.Closure clo,
               System.Reflection.Emit.ILGenerator il): base(clo.IlAssembler(), nm)
    {
    m_clo = clo;
    m_il = il;
    m_reachable =true;
    m_tracing = false;
    m_protected = false;
    }

    public unsafe IlEmit(void *v,
         gen.Closure clo,
         System.Reflection.Emit.ILGenerator il)
     : base(clo.IlAssembler(), v)
        { m_clo = clo;
            m_il = il;
            m_reachable = true;
            m_tracing = false;
            m_protected = false;
     }

    public override Closure Clo() { return m_clo; }

    public void SetIlGenerator(ILGenerator il) { m_il = il; }

    public ILGenerator GetIlGenerator() { return m_il; }

    public override bool ModuleScope() { return m_clo.ModuleScope(); }

    public bool HasInstance() { return m_clo.HasInstance(); }

public virtual void EmitProlog(IlAsm bcasm, bool function) {}

public virtual void EmitEpilog(IlAsm bcasm) {}

public virtual void EmitStackProbe(IlAsm bcasm, bool entering){}

/// <summary>
/// Emits ret only if reachable, then marks the rest as unreachable until a label is defined.
/// </summary>
public virtual void EmitReturn()
    {
     if (m_reachable) m_il.Emit(OpCodes.Ret);
     m_reachable = false;
}

public bool Reachable() { return m_reachable; }

public bool TracingEnabled() { return  m_tracing; }

public void  EnableTracing(bool trace) { m_tracing = trace; }

public bool Protected() { return m_protected; }

public void SetProtected(bool protect) { m_protected = protect; }

public virtual MethodFunction GetMethodFunction() { IlAsm.Raise("not implemented"); return null; }
//...........................Methods coded by a translator ........

public unsafe LocalBuilder DefineLocal(void* v)
    { System.Type t = IlAsm.GetValueType(v);
      // A void type gets no local, so callers must accept a null LocalBuilder here.
      if (t == IlAsm.VoidType()) return null;
      else return m_il.DeclareLocal(t);
    }

public LocalBuilder DefineLocal(System.Type ty)
    { if (ty == IlAsm.VoidType()) return null;
      else return m_il.DeclareLocal(ty);
    }

public Label new_label() { return m_il.DefineLabel(); }

/// <summary>
/// Defines a new label and emits a branch to it; the label is created even when unreachable, so the
/// caller can still mark it later with emit_label_def.
/// </summary>
public Label emit_label_ref(OpCode op)
    { Label lab = m_il.DefineLabel();
      if (m_reachable) m_il.Emit(op, lab);
      return lab;
    }

public Label emit_label_ref(OpCode op, Label lab)
    { if (m_reachable) m_il.Emit(op, lab);
      return lab;
    }

/// <summary>
/// Marking a label makes the code after it reachable again, because some branch may target it.
/// </summary>
public Label emit_label_def()
    { Label lab = m_il.DefineLabel();
      m_il.MarkLabel(lab);
      m_reachable = true;
      return lab;
    }

public Label emit_label_def(Label lab) { m_il.MarkLabel(lab); m_reachable = true; return lab; }

/// <summary>
/// Indices 0 to 3 use the one-byte opcodes; 4 to 126 pass the unsigned range test and use the short
/// form with a byte operand; for example, 127 gives 254, which exceeds 253, so the long form is
/// used.
/// </summary>
public void  Ldarg(int index)
{    if (index == 0)  m_il.Emit(OpCodes.Ldarg_0);
     else if (index == 1) m_il.Emit(OpCodes.Ldarg_1);
     else if (index == 2)  m_il.Emit(OpCodes.Ldarg_2);
     else if (index == 3)  m_il.Emit(OpCodes.Ldarg_3);
     else if (((uint)(index + 127)) <= 253) m_il.Emit(OpCodes.Ldarg_S, ((byte)index));
     else m_il.Emit(OpCodes.Ldarg, ((short)index));
}

/// <summary>
/// Uses the short form for indices below 127; other indices use the long form with a 16-bit
/// operand.
/// </summary>
public void  Starg(int index)
{    if (((uint)(index + 127)) <= 253) m_il.Emit(OpCodes.Starg_S, ((byte)index));
     else m_il.Emit(OpCodes.Starg, ((short)index));
     return;
}

public void  Ldloc(int index)
{    if (index == 0)  m_il.Emit(OpCodes.Ldloc_0);
     else if (index == 1)  m_il.Emit(OpCodes.Ldloc_1);
     else if (index == 2)  m_il.Emit(OpCodes.Ldloc_2);
     else if (index == 3)  m_il.Emit(OpCodes.Ldloc_3);
     else if (((uint)(index + 127)) <= 253) m_il.Emit(OpCodes.Ldloc_S, ((byte)index));
     else m_il.Emit(OpCodes.Ldloc, ((short)index));
}

public void Ldloc(LocalBuilder lb)  /* nogen */
    { if (m_reachable) m_il.Emit(OpCodes.Ldloc, lb);
}

public void  Stloc(int index)
{    if (index == 0)  m_il.Emit(OpCodes.Stloc_0);
     else if (index == 1)  m_il.Emit(OpCodes.Stloc_1);
     else if (index == 2)  m_il.Emit(OpCodes.Stloc_2);
     else if (index == 3)  m_il.Emit(OpCodes.Stloc_3);
     else if (((uint)(index + 127)) <= 253) m_il.Emit(OpCodes.Stloc_S, ((byte)index));
     else m_il.Emit(OpCodes.Stloc, ((short)index));
}

public void  Stloc(LocalBuilder lb) /* nogen */
    {   if (m_reachable) m_il.Emit(OpCodes.Stloc, lb);
}

/// <summary>
/// Same split as the other local helpers: indices below 127 use the byte operand, and larger ones
/// use the long form.
/// </summary>
public void  Ldloca(int index)
{    if (index < 127) m_il.Emit(OpCodes.Ldloca_S, ((byte)index));
     else m_il.Emit(OpCodes.Ldloca, ((short)index));
}

public void  Ldsfld(FieldInfo fi)
{    if (m_reachable) m_il.Emit(OpCodes.Ldsfld, fi);
}

public void  Stsfld(FieldInfo fi)
{    if (m_reachable) m_il.Emit(OpCodes.Stsfld, fi);
}

public void  Ldfld(FieldInfo fi) {
    if (m_reachable) m_il.Emit(OpCodes.Ldfld, fi);}

public void  Stfld(FieldInfo fi) {
    if (m_reachable) m_il.Emit(OpCodes.Stfld, fi);}

public void  emit_double(double val) /* nogen */
    { if (m_reachable) m_il.Emit(OpCodes.Ldc_R8, val);
}


/// <summary>
/// Pushes the real and imaginary parts, then builds a number object from both through the
/// NumValCtor constructor.
/// </summary>
public void  emit_complex(double re, double im)
{    if (m_reachable) m_il.Emit(OpCodes.Ldc_R8, re);
     if (m_reachable) m_il.Emit(OpCodes.Ldc_R8, im);
     if (m_reachable) m_il.Emit(OpCodes.Newobj, IlAsm.NumValCtor()); /* Create a number in an MPL object */
}

/// <summary>
/// Pushes the double and boxes it to the IlAsm double type.
/// </summary>
public void  emit_Double(double re)
{    if (m_reachable) m_il.Emit(OpCodes.Ldc_R8, re);
     if (m_reachable) m_il.Emit(OpCodes.Box, IlAsm.DblType());
}

/// <summary>
/// Loads the integer with the shortest encoding, then boxes it to the IlAsm integer type.
/// </summary>
public void  emit_Int(int i)
{    emit_word(i);
     if (m_reachable) m_il.Emit(OpCodes.Box, IlAsm.IntType());
}

/// <summary>
/// Values 0 to 8 have dedicated opcodes; -127 to 126 use ldc.i4.s, whose byte operand is read back
/// as signed, so -5 is passed as byte 251; any other value, such as 200, uses the full four-byte
/// ldc.i4.
/// </summary>
public void  emit_word(int val)
{    if (val == 0)
        { if (m_reachable) m_il.Emit(OpCodes.Ldc_I4_0); }
     else if (val == 1)
         { if (m_reachable) m_il.Emit(OpCodes.Ldc_I4_1); }
     else if (val == 2)
         { if (m_reachable) m_il.Emit(OpCodes.Ldc_I4_2); }
     else if (val == 3)
        { if (m_reachable) m_il.Emit(OpCodes.Ldc_I4_3); }
     else if (val == 4)
        { if (m_reachable) m_il.Emit(OpCodes.Ldc_I4_4); }
     else if (val == 5)
        { if (m_reachable) m_il.Emit(OpCodes.Ldc_I4_5); }
     else if (val == 6)
        { if (m_reachable) m_il.Emit(OpCodes.Ldc_I4_6); }
     else if (val == 7)
        { if (m_reachable) m_il.Emit(OpCodes.Ldc_I4_7); }
     else if (val == 8)
        { if (m_reachable) m_il.Emit(OpCodes.Ldc_I4_8); }
     else  if (((uint)(val + 127)) <= 253)
        emit_instr(OpCodes.Ldc_I4_S, ((byte)val));
     else  emit_instr(OpCodes.Ldc_I4, val);
}

public void  emit_string(string a)  /* nogen */
      {
          if (m_reachable) m_il.Emit(OpCodes.Ldstr, a);
}

public void  emit_return()
{    if (m_reachable) m_il.Emit(OpCodes.Ret);
     m_reachable = false;
}


/// <summary>
/// Leave is the transfer for exiting a protected region. Returns whether it was emitted, so the
/// caller knows if the target label gets a real incoming edge.
/// </summary>
public bool emit_leave(Label lab)
{    bool r = m_reachable;
     if (m_reachable) m_il.Emit(OpCodes.Leave, lab);
     m_reachable = false;
     return r;
}

/// <summary>
/// Like emit_leave but with a plain br; it also reports whether the branch was emitted.
/// </summary>
public bool emit_branch(Label lab)
{    bool r = m_reachable;
     if (m_reachable) m_il.Emit(OpCodes.Br, lab);
     m_reachable = false;
     return r;
}

/// <summary>
/// Builds a runtime exception from the message string and throws it; the rest of the code is
/// unreachable until a label or handler starts.
/// </summary>
public void  emit_raise(string a)
{    if (m_reachable) m_il.Emit(OpCodes.Ldstr, a);
     if (m_reachable) m_il.Emit(OpCodes.Newobj, Rts.ExceptionCtor());
     if (m_reachable) m_il.Emit(OpCodes.Throw);
     m_reachable = false;
}

/// <summary>
/// Builds the object from the RethrowCtor constructor and throws it, leaving the following code
/// unreachable.
/// </summary>
public void emit_rethrow()
{
     if (m_reachable) m_il.Emit(OpCodes.Newobj, Rts.RethrowCtor());
     if (m_reachable) m_il.Emit(OpCodes.Throw);
     m_reachable = false;
}

public void emit_pattern_match_failure() { emit_raise("pattern match exception"); }

public Label emit_begin_exception_block() { return m_il.BeginExceptionBlock(); }

/// <summary>
/// A catch handler is entered by the runtime, so its first instruction is reachable even if the try
/// body ended in a leave.
/// </summary>
public void emit_begin_catch_block(System.Type ty)
     { m_il.BeginCatchBlock(ty);
       m_reachable = true;
     }

public void emit_begin_filter_block()
     { m_il.BeginExceptFilterBlock();
       m_reachable = true;
     }

/// <summary>
/// Code after the whole try construct is reachable through the leave targets, so emission resumes.
/// </summary>
public void emit_end_exception_block()
     { m_il.EndExceptionBlock();
       m_reachable = true;
     }

/// <summary>
/// With tracing on and a tagged call site, stores the tag id through m_einfo_local before the call
/// and zero after it; if the call throws, the local still holds the failing site's id.
/// </summary>
public unsafe void emit_call(Hex.Tag *einfo, OpCode op, MethodInfo mi)
        {   if (m_tracing && einfo != null && Module1.TagId(einfo) != null) {
            emit_word((int)Module1.TagId(einfo));
            m_einfo_local.StVal(this);
            if (m_reachable) m_il.Emit(op, mi);
            if (m_reachable) m_il.Emit(OpCodes.Ldc_I4_0);
            m_einfo_local.StVal(this);
       }
            else if (m_reachable) m_il.Emit(op, mi);
    }

/// <summary>
/// CIL does not allow a tail-call prefix inside a protected region, so nothing is emitted while
/// m_protected is set.
/// </summary>
public void  emit_tailcall()
     { if (!m_protected) {
         if (m_reachable) m_il.Emit(OpCodes.Tailcall);
         }
      }

/// <summary>
/// The emit_instr overloads forward to ILGenerator.Emit only while the current point is reachable.
/// </summary>
public void  emit_instr(OpCode op, System.Type ty) {if (m_reachable) m_il.Emit(op, ty);}

public void emit_instr(OpCode op, System.Reflection.Emit.Label [] lab) {if (m_reachable) m_il.Emit(op, lab);}

public void  emit_instr(OpCode op, ConstructorInfo ci) {if (m_reachable) m_il.Emit(op, ci);}

public void  emit_instr(OpCode op, LocalBuilder loc) {if (m_reachable) m_il.Emit(op, loc);}

public void  emit_instr(OpCode op, MethodInfo mi) {if (m_reachable) m_il.Emit(op, mi);}

public void emit_instr(OpCode op, string s) {if (m_reachable) m_il.Emit(op, s);}

public void emit_instr(OpCode op, FieldInfo fi) {if (m_reachable) m_il.Emit(op, fi);}

public void  emit_instr(OpCode op, Label lab) {if (m_reachable) m_il.Emit(op, lab);}

public void  emit_instr(OpCode op, double d) {if (m_reachable) m_il.Emit(op, d);}

public void  emit_instr(OpCode op, int i) {if (m_reachable) m_il.Emit(op, i);}

public void emit_instr(OpCode op, short i)  /* nogen */
      { if (m_reachable) m_il.Emit(op, i); }

public void  emit_instr(OpCode op, byte i) {if (m_reachable) m_il.Emit(op, i);}

public void emit_instr(System.Reflection.Emit.OpCode op)  /* nogen */
      { if (m_reachable) m_il.Emit(op); }

// ..................................................................................
};
}  // namespace
