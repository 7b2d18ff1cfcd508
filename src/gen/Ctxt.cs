/*
 * Compiles variable access and two compile scopes into IL through IlEmit on top of
 * Reflection.Emit. The variable kinds are an element of a record's object array, a method argument
 * and a local, and each loads or stores its value with LdVal and StVal. CtxtMod is the module
 * scope: BegCtxt installs the closure's update emitter on the assembler and EndCtxt finishes the
 * closure, and in between it caches complex constants and records dynamic variables for lookup.
 * CtxtTry wraps a try/catch, keeps the block's result in one slot and sends returns and
 * fall-through out of the protected region through two labels.
 */
namespace gen

{
using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Permissions;

using Mcd;
using Mpl;
using Mpl.Run;

    /// <summary>
    /// A variable held as slot m_index of the object array that m_record loads; m_unbox is the
    /// value's type, and primitive values sit in the slot boxed.
    /// </summary>
    class ElementVar : MetaObj {
	protected MetaObj m_record;
	protected int m_index;
	protected Type m_unbox;
	
	public ElementVar(string nm, MetaObj rec, int index, Type unbox) : base(nm) {
	    m_record = rec;
	    m_index = index;
	    m_unbox = unbox;
	}
	
	public unsafe ElementVar(void * v, MetaObj rec, int index, Type unbox) : base(v) {
	    m_record = rec;
	    m_index = index;
	    m_unbox = unbox;
	}
	
	public override bool ModuleScope() {
	    return m_record.ModuleScope();
	}
	
	public override Type RepresentationType() {
	    return m_unbox;
	}
	
	public override void LdVal(IlEmit emit) {
	    m_record.LdVal(emit);
	    emit.emit_word(m_index);
	    emit.emit_instr(OpCodes.Ldelem_Ref);
	    // The loaded element is an object reference, so a primitive type is unboxed and copied out
	    // to leave a raw value on the stack.
	    if (m_unbox != null && m_unbox.IsPrimitive) {
		emit.emit_instr(OpCodes.Unbox, m_unbox);
		emit.emit_instr(OpCodes.Ldobj, m_unbox);
	    }
	}
	
	/// <summary>
	/// The value to store is already on the stack. It is pushed before the record and index, in the
	/// reverse of the order stelem.ref needs, so a helper call does the store.
	/// </summary>
	public override unsafe void StVal(IlEmit emit) {
	    if (m_unbox != null && m_unbox.IsPrimitive) {
		emit.emit_instr(OpCodes.Box, m_unbox);
	    }
	    m_record.LdVal(emit);
	    emit.emit_word(m_index);
	    emit.emit_call(null, OpCodes.Call, Primitive.m_stelem_vec);
	}
    }

    class TopLevelElementVar : ElementVar {
	public TopLevelElementVar(string nm, MetaObj rec, int index, Type unbox) : base(nm, rec, index, unbox) { }

	public unsafe TopLevelElementVar(void * v, MetaObj rec, int index, Type unbox) : base(v, rec, index, unbox) { }

	/// <summary>
	/// The ordinal of a top-level element is its slot index in the record.
	/// </summary>
	public override int Ordinal() {
	    return m_index;
	}
	
	public override bool ModuleScope() {
	    return true;
	}
    }

    class ArgVar : MetaObj {
	private int m_index;
	
	public ArgVar(string nm, int index) : base(nm) {
	    m_index = index;
	}
	
	public unsafe ArgVar(void * v, int index) : base(v) {
	    m_index = index;
	}
	
	public override void LdVal(IlEmit emit) {
	    emit.Ldarg(m_index);
	}
	
	public override void StVal(IlEmit emit) {
	    emit.Starg(m_index);
	}
    }
    
    class LocalVar : MetaObj {
	private LocalBuilder m_local;
	
	public LocalVar(string nm, LocalBuilder local) : base(nm) {
	    m_local = local;
	}
	
	public unsafe LocalVar(void * v, LocalBuilder local) : base(v) {
	    m_local = local;
	}
	
	/// <summary>
	/// When no LocalBuilder was given, both load and store emit nothing.
	/// </summary>
	public override void LdVal(IlEmit emit) {
	    if (m_local != null) {
		emit.Ldloc(m_local);
	    }
	}
	
	public override void StVal(IlEmit emit) {
	    if (m_local != null) {
		emit.Stloc(m_local);
	    }
	}
    }

    /* ------ The compilation context for a module ------ */
    class CtxtMod : Ctxt {
	private IlAsm m_ilasm;
	private ModuleBuilder m_module_builder;
	/// <summary>
	/// Maps a boxed HashComplex to the MetaObj for that constant, so each distinct (re, im) pair is
	/// defined once per module.
	/// </summary>
	private Hashtable m_cache;
	static char[] m_fid_punctuation = ".:".ToCharArray();
	private bool m_mathcad_region;

	/// <summary>
	/// Dynamic variables in definition order. Only the first m_envsize entries are live, and these
	/// are the only names lookup can find at module level.
	/// </summary>
	private MetaObj[] m_env;
	private int m_envsize;
	
	private Closure m_clo;
	private IlEmit m_update;
	private MetaObj m_calldepth;

	public CtxtMod(IlAsm ilasm, bool mathcad_region, TypeBuilder tb) : base(null) {
	    m_ilasm = ilasm;
	    m_mathcad_region = mathcad_region;

	    m_envsize = 0;

	    m_update = null;
	    m_calldepth = null;

	    // With a TypeBuilder the module's state goes into that type; without one, a record closure
	    // is used.
	    m_clo = tb != null ? new ModuleTypeClo(ilasm, tb) : new ModuleRecordClo(ilasm);

	    m_cache = new Hashtable();

	    m_env = new MetaObj[4];
	}

	public ModuleBuilder Builder() {
	    return m_clo.Builder();
	}

	public Closure ModuleClosure() {
	    return m_clo;
	}

	public uint CompilationFlags() {
	    return m_mathcad_region ? 1u : 0;
	}

	public bool MathcadRegion() {
	    return m_mathcad_region;
	}
	
	public MetaObj StackDepth() {
	    return m_calldepth;
	}
	
	public Delegate UpdateDelegate() {
	    return m_clo.UpdateDelegate();
	}

	/// <summary>
	/// Variables from DefineLetVar are not in m_env, so they are not found here. A miss is reported
	/// through IlAsm.Raise with the variable's name.
	/// </summary>
	public override unsafe MetaObj lookup(void * v) {
	    MetaObj t = local_lookup(m_env, m_envsize, v);
	    if (t == null) {
		IlAsm.Raise(String.Format("Variable: {0} undefined", IlAsm.Name(v)));
	    }
	    return t;
	}

	public override void BegCtxt(IlAsm bcasm) {
	    IlEmit update = m_clo.Update();
	    m_update = update;
	    bcasm.SetEmitter(update);
	    // For a Mathcad region the stack-depth counter is bound to the runtime field and reset at
	    // the very start of the update method, before its prolog.
	    if (m_mathcad_region) {
		m_calldepth = new TopLevelVar("stack_depth", Mpl.Run.Rts.StackDepth);
		m_update.emit_instr(OpCodes.Call, typeof(Mpl.Run.Rts).GetMethod("ResetStackDepth"));
	    }
	    m_update.EmitProlog(bcasm, false);
	    
	}
	
	public override void EndCtxt(IlAsm bcasm) {
	    m_clo.FinishClosure(bcasm, m_mathcad_region);
	}

	public override bool TopLevel() {
	    return true;
	}

	public override bool Alternative() {
	    return false;
	}

	public override MetaObj DefineLetVar(string nm, Type ty) {
	    return m_clo.DefineVariable(nm, ty);
	}

	public override unsafe MetaObj DefineLetVar(void * v) {
	    return m_clo.DefineVariable(v);
	}

	public override void EmitReturn(IlEmit emit) {
	    emit.EmitReturn();
	} 

	/// <summary>
	/// For example, (0, 0) maps to the NumVal.Zero field and (1, 0) to NumVal.One. (2.5, 0) is
	/// defined through the closure on its first request, and later requests return the same cached
	/// object.
	/// </summary>
	public MetaObj MplConstant(double re, double im) {
	    HashComplex t;
	    t.m_Re = re;
	    t.m_Im = im;
	    object o = t;
	    object c = m_cache[o];
	    if (c != null) {
		return (MetaObj) c;
	    }

	    MetaObj v;
	    if (re == 0.0 && im == 0.0) {
		FieldInfo f = typeof(NumVal).GetField("Zero");
		v = new TopLevelVar("Zero", f);
	    } else if (re == 1.0 && im == 0.0) {
		FieldInfo f = typeof(NumVal).GetField("One");
		v = new TopLevelVar("One", f);
	    } else {
		v = m_clo.DefineConstant(re, im);
	    }
	    m_cache.Add(o, v);
	    return v;
	}

	public unsafe MetaObj DefineDynamicVariable(void * v, int ord) {
	      MetaObj obj = m_clo.DefineDynamicVariable(v, ord);
	      MetaObj[] env = m_env;
	      int length = env.Length;
	      // Grows by doubling when full: the fifth variable turns the initial 4 slots into 8,
	      // after the old entries are copied over.
	      if (m_envsize == length) {
		  MetaObj[] current = new MetaObj[length * 2];
		  env.CopyTo(current, 0);
		  m_env = current;
	      }
	      m_env[m_envsize] = obj;
	      ++m_envsize;
	      return obj;
	 }

	public MethodInfo GetApplyMethod(Type return_type, Type[] parameters) {
	    return Function.GetCallMethod(return_type, parameters);
	}
    }

    /* ------ The compilation context for a try construct ------ */
    class CtxtTry : Ctxt
    {
	/// <summary>
	/// The emitter's protected flag from before this block, restored in EndCtxt so nested try
	/// blocks unwind correctly.
	/// </summary>
	private bool m_protected;
	private Type m_type;
	private MetaObj m_BlockValue;
	/// <summary>
	/// m_ret and m_fallthrough are each 0 when that exit is unused, 1 when it uses m_label_1 and 2
	/// when it uses m_label_2. Whichever exit first asks for a label gets m_label_1.
	/// </summary>
	private int m_ret;
	private int m_fallthrough;
	private Label m_label_1;
	private Label m_label_2;
	
	private MetaObj m_ExceptionObj;
	private unsafe void * m_ExceptionVar;

	public unsafe CtxtTry(Ctxt parent, Type ty) : base(parent) {
	    m_protected = false;
	    m_type = ty;
	    m_BlockValue = null;
	    m_ret = 0;
	    m_fallthrough = 0;
	    
	    m_ExceptionObj = null;
	    m_ExceptionVar = null;
	}
	
	public override unsafe MetaObj lookup(void * key) {
	    // Only the name bound by the handler resolves here; every other key goes to the enclosing
	    // scope.
	    return m_ExceptionVar == key ? m_ExceptionObj : Parent().lookup(key);
	}

	public override void BegCtxt(IlAsm bcasm) {

	    m_protected = bcasm.Emitter().Protected();
	    bcasm.Emitter().SetProtected(true);

	    // The result slot is defined before the exception block begins, so the try body and each
	    // catch can store into it.
	    m_BlockValue = DefineLetVar(IlAsm.NewName("try"), m_type);
	    // m_label_1 is the label returned when the exception block begins, which marks the block's
	    // end; m_label_2 is placed later by EndCtxt for whichever exit did not get m_label_1.
	    m_label_1 = bcasm.Emitter().emit_begin_exception_block();
	    m_label_2 = bcasm.Emitter().new_label();
	}
	
	public override void EndCtxt(IlAsm bcasm) {

	    IlEmit emit = bcasm.Emitter();
	    bool reachable = emit.Reachable();
	    bcasm.Emitter().SetProtected(m_protected);
	    // The exception block is always ended.
	    // The result slot is stored and reloaded only when some path reaches the end of the block,
	    // by return, by falling through from a catch or by falling off the try body; otherwise
	    // nothing after the block can run.
	    if (m_ret != 0 || m_fallthrough != 0 || reachable) {
		m_BlockValue.StVal(emit);
		if (reachable && m_ret == 1) {
		    Label t = FallThroughLabel(emit);
		    emit.emit_leave(t);
		}
		emit.emit_end_exception_block();
		m_BlockValue.LdVal(emit);
		// When a return took the first label, code placed right after the block belongs to the
		// return path, and a fall-through that used the second label resumes after it and reloads
		// the value; when the fall-through took it, that code is the fall-through's.
		if (m_ret == 2) {
		    // The body fell through to the block's end first, so the return path is out of line.
		    Label k = emit.emit_label_ref(OpCodes.Br);
		    emit.emit_label_def(m_label_2);
		    m_BlockValue.LdVal(emit);
		    bcasm.Return();
		    // Jump target that lets the fall-through path skip the out-of-line return.
		    emit.emit_label_def(k);
		} else if (m_ret != 0) {
		    bcasm.Return();
		    if (m_fallthrough != 0) {
			Label t = FallThroughLabel(emit);
			bcasm.Emitter().emit_label_def(t);
			m_BlockValue.LdVal(emit);
		    }
		}
	    } else {
		emit.emit_end_exception_block();
	    }
	}

	/// <summary>
	/// The handler stores the exception into the given object but binds no name, since
	/// m_ExceptionVar is null.
	/// </summary>
	public unsafe void BegHandler(IlAsm bcasm, MetaObj e) {
	    m_ExceptionVar = null;
	    m_ExceptionObj = e;
	    EnterCatch(bcasm);
	}

	/// <summary>
	/// Defines a new variable for the exception and binds v to it, so lookup finds it inside the
	/// handler.
	/// </summary>
	public unsafe void BegHandler(IlAsm bcasm, void * v) {
	    m_ExceptionVar = v;
	    m_ExceptionObj = DefineLetVar(v);
	    EnterCatch(bcasm);
	}
	
	/// <summary>
	/// IL forbids ret inside a protected region, so the value is parked in the block slot and
	/// control leaves to the return label.
	/// </summary>
	public override void EmitReturn(IlEmit emit) {
	    m_BlockValue.StVal(emit);
	    Label t = RetLabel(emit);
	    emit.emit_leave(t);
	}
	
	public override void EmitBranch(IlEmit emit, Closure clo, Label lab) {
	    // Branches out of a protected region must use leave rather than br.
	    emit.emit_leave(lab);
	}

	/// <summary>
	/// If fall-through already holds m_label_1, the return takes m_label_2 and m_ret becomes 2.
	/// Otherwise it claims m_label_1 and m_ret becomes 1.
	/// </summary>
	Label RetLabel(IlEmit emit) {
	    switch (m_ret) {
	    case 0:
		if (m_fallthrough == 1) {
		    Debug.Assert(m_label_2 != null);
		    m_ret = 2;
		    return m_label_2;
		} else {
		    m_ret = 1;
		    return m_label_1;
		}
	    case 1:
		return m_label_1;
	    default:
		Debug.Assert(m_label_2 != null);
		return m_label_2;
	    }
	}

	/// <summary>
	/// This is the mirror of RetLabel: after a return has claimed m_label_1, fall-through gets
	/// m_label_2 and m_fallthrough becomes 2.
	/// </summary>
	Label FallThroughLabel(IlEmit emit) {
	    switch (m_fallthrough) {
	    case 0:
		if (m_ret == 1) {
		    Debug.Assert(m_label_2 != null);
		    m_fallthrough = 2;
		    return m_label_2;
		} else {
		    m_fallthrough = 1;
		    return m_label_1;
		}
	    case 1:
		return m_label_1;
	    default:
		Debug.Assert(m_label_2 != null);
		return m_label_2;
	    }
	}
	
	void EnterCatch(IlAsm bcasm) {
	    IlEmit emit = bcasm.Emitter();
	    // store a value from the try-block
	    m_BlockValue.StVal(emit);
	    // default fallthrough
	    if (emit.Reachable()) {
		// If a return already owns the block-end label, a reachable fall-through needs its own
		// leave to m_label_2. Otherwise beginning the catch leaves to the block end, and
		// fall-through is only recorded as using m_label_1.
		if (m_ret == 1) {
		    Label t = FallThroughLabel(emit);
		    emit.emit_leave(t);
		} else {
		    m_fallthrough = 1;
		}
	    }
	    // Catches every Exception; on entry the exception object is on the stack.
	    emit.emit_begin_catch_block(typeof(Exception));
	    // store the exception in a lexically bound variable
	    if (m_ExceptionObj != null) {
		m_ExceptionObj.StVal(emit);
	    }
	}    
    }
}

/// <summary>
/// Key for the module's constant cache: as a struct with two double fields, its boxed copies
/// compare and hash by field values.
/// </summary>
struct HashComplex {
    public double m_Re;
    public double m_Im;
}
