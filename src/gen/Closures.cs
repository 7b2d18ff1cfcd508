using System;
using System.Collections;
using System.Reflection;
using System.Reflection.Emit;
using Mpl.Run;

using Hex;

namespace gen {
/// <summary>
/// The module closure of lightweight mode: its methods are DynamicMethods that all take the module
/// record (an object array) as their first argument, and module variables are its elements.
/// Function values, delegates and constants are filled into the record when the module finishes,
/// since IL cannot take the address of a DynamicMethod.
/// </summary>
unsafe class ModuleRecordClo : Closure {
	private int m_count;
	private Hashtable m_constants = new Hashtable();
	private object[] m_record;
	private IlEmit m_update;

	public ModuleRecordClo(IlAsm ilasm) : base(ilasm) { }

	public override Type StaClosureType() { return typeof(object[]); }

	public override void LdVal(IlEmit emit) { emit.Ldarg(0); }

	/// <summary>
	/// A void variable gets no element, as it gets no field in type mode.
	/// </summary>
	public override MetaObj DefineVariable(void* v) {
		Type ty = IlAsm.GetValueType(v);
		return ty == IlAsm.VoidType() ? new TopLevelVar(v, null) : new TopLevelElementVar(v, this, m_count++, ty);
	}

	public override MetaObj DefineVariable(string nm, Type ty) { return new TopLevelElementVar(nm, this, m_count++, ty); }

	public override MetaObj DefineConstant(double re, double im) {
		MetaObj v = DefineVariable(IlAsm.NewName("constant"), typeof(NumVal));
		m_constants[v.Ordinal()] = new NumVal(re, im);
		return v;
	}

	public override IlGenMethod CreateMethod(string nm, Type rtype, Type[] actuals) {
		return new IlGenMethod(new DynamicMethod(nm, rtype, actuals, typeof(IlAsm).Module, true));
	}

	public override MethodFunction NewMethodFunction(string nm, Closure c, Type ty, Type[] tys) { return new MethodFunction(nm, c, ty, tys); }

	public override IlEmit Update() { return m_update = DefineMethodFunction("update", IlAsm.ObjType(), new Type[0]); }

	public override Delegate UpdateDelegate() { return ((DynamicMethod)m_update.GetMethod(false)).CreateDelegate(typeof(Func<object>), m_record); }

	public override MetaObj DefineFunctionValue(Callable func, int ty) { return DfvImplementation(func, ty); }

	public override void FinishClosure(IlAsm bcasm, bool region) {
		if (region)
			m_update.EmitEpilog(bcasm);
		m_record = new object[m_count];
		foreach (DictionaryEntry e in m_constants)
			m_record[(int)e.Key] = e.Value;
		EmitInitializations();
	}

	/// <summary>
	/// The delegate is bound to the module record; the function object wraps it.
	/// </summary>
	public override void EmitFunctionInitialization(Callable func) {
		MethodInfo mi = func.GetMethod(true);
		DynamicMethod dm = mi as DynamicMethod;
		Delegate d = dm != null ? dm.CreateDelegate(func.GetDelegateType(), m_record) : Delegate.CreateDelegate(func.GetDelegateType(), mi);
		if (func.Delegate() != null)
			m_record[func.Delegate().Ordinal()] = d;
		if (func.Function() != null)
			m_record[func.Function().Ordinal()] = new Function(d, func.Arity());
	}
}

/// <summary>
/// The module closure of type mode: methods and static fields of the caller's TypeBuilder; the
/// complex constants are set by its type initializer.
/// </summary>
unsafe class ModuleTypeClo : Closure {
	private TypeBuilder m_tb;
	private ArrayList m_constants = new ArrayList();
	private IlEmit m_update;

	public ModuleTypeClo(IlAsm ilasm, TypeBuilder tb) : base(ilasm) { m_tb = tb; }

	FieldInfo DefineField(string nm, Type ty) {
		return ty == IlAsm.VoidType() ? null : m_tb.DefineField(nm, ty, FieldAttributes.Public | FieldAttributes.Static);
	}

	/// <summary>
	/// An exported variable keeps the caller's name, so the caller finds it on the created type.
	/// </summary>
	public override MetaObj DefineVariable(void* v) {
		string nm = IlAsm.Exported(v) ? IlAsm.Name(v) : IlAsm.NewName(IlAsm.Name(v));
		return new TopLevelVar(v, DefineField(nm, IlAsm.GetValueType(v)));
	}

	public override MetaObj DefineVariable(string nm, Type ty) { return new TopLevelVar(nm, DefineField(nm, ty)); }

	public override MetaObj DefineConstant(double re, double im) {
		FieldInfo f = DefineField(IlAsm.NewName("constant"), typeof(NumVal));
		m_constants.Add(new object[] { f, re, im });
		return new TopLevelVar("constant", f);
	}

	public override IlGenMethod CreateMethod(string nm, Type rtype, Type[] actuals) {
		return new IlGenMethod(m_tb.DefineMethod(nm, MethodAttributes.Public | MethodAttributes.Static, rtype, actuals));
	}

	public override MethodFunction NewMethodFunction(string nm, Closure c, Type ty, Type[] tys) { return new MethodFunction(nm, c, ty, tys); }

	public override IlEmit Update() { return m_update = DefineMethodFunction("Update", IlAsm.ObjType(), new Type[0]); }

	public override void FinishClosure(IlAsm bcasm, bool region) {
		if (region)
			m_update.EmitEpilog(bcasm);
		if (m_constants.Count == 0)
			return;
		ILGenerator il = m_tb.DefineTypeInitializer().GetILGenerator();
		foreach (object[] c in m_constants) {
			il.Emit(OpCodes.Ldc_R8, (double)c[1]);
			il.Emit(OpCodes.Ldc_R8, (double)c[2]);
			il.Emit(OpCodes.Newobj, IlAsm.NumValCtor());
			il.Emit(OpCodes.Stsfld, (FieldInfo)c[0]);
		}
		il.Emit(OpCodes.Ret);
	}
}

/// <summary>
/// The closure of a fix group. A group that captures free variables has an instance, an object
/// array of their values: inside the group's own methods it is the argument after the module
/// record, in the fix body the local that BegFixBody saved.
/// </summary>
unsafe class FixClo : Closure {
	private Closure m_module;
	private int m_captured;
	private MetaObj m_instance;

	public FixClo(IlAsm ilasm, Closure module) : base(ilasm) { m_module = module; }

	public void SetCaptured(int n) { m_captured = n; }

	public override bool HasInstance() { return m_captured > 0; }

	public override Type GetInstanceType() { return typeof(object[]); }

	public override Type DynClosureType() { return HasInstance() ? typeof(object[]) : null; }

	public override Type StaClosureType() { return m_module.StaClosureType(); }

	public override void SetInstance(MetaObj instance) { m_instance = instance; }

	public override void LdVal(IlEmit emit) {
		if (emit.Clo() == this)
			emit.Ldarg(StaClosureType() != null ? 1 : 0);
		else
			m_instance.LdVal(emit);
	}

	public override IlGenMethod CreateMethod(string nm, Type rtype, Type[] actuals) { return m_module.CreateMethod(nm, rtype, actuals); }

	public override MethodFunction NewMethodFunction(void* f, Closure c) { return new MethodFunction(f, c); }

	/// <summary>
	/// A function object of a group with an instance is built where it is needed; everything else
	/// is kept by the module.
	/// </summary>
	public override MetaObj DefineFunctionValue(Callable func, int ty) {
		if (HasInstance() && ty == 1)
			return null;
		return m_module.DefineFunctionValue(func, ty);
	}
}

/// <summary>
/// The emitter of one function: a method of its closure, or, for a function of a continuation
/// group, code inline in the enclosing method that calls reach by a jump.
/// </summary>
unsafe class MethodFunction : IlEmit {
	private const int MaxStackDepth = 10000;

	private MethodInfo m_mi;
	private Type m_ret;
	private Type[] m_params;
	private MetaObj[] m_env;
	private Label m_start;
	private FixClo m_group;
	private LocalBuilder m_result;
	private Label m_end;

	public MethodFunction(string nm, Closure clo, Type ret, Type[] ps) : base(nm, clo, null) {
		m_ret = ret;
		m_params = ps;
		Define(nm);
	}

	public MethodFunction(void* f, Closure clo) : base(f, clo, null) { }

	/// <summary>
	/// An inline function returns the way the code around it does.
	/// </summary>
	public MethodFunction(void* f, IlEmit e, FixClo group) : base(f, e) {
		m_group = group;
		m_result = ((MethodFunction)e).m_result;
		m_end = ((MethodFunction)e).m_end;
	}

	void Define(string nm) {
		IlGenMethod gm = m_clo.CreateMethod(nm, m_ret, MethodParameterTypes());
		m_mi = gm.Method();
		SetIlGenerator(gm.IlGen());
		m_start = new_label();
	}

	/// <summary>
	/// The parameters are arguments after the closure arguments, or locals for an inline function;
	/// a void parameter has no place.
	/// </summary>
	public override void DeclareFunction(Vector args, Tag* einfo) {
		int n = (int)Module1.VectorSize(&args);
		m_params = new Type[n];
		for (int i = 0; i < n; i++)
			m_params[i] = IlAsm.GetValueType(Param(args, i));
		m_ret = IlAsm.GetFunctionReturnType(m_var, n);
		if (m_group == null)
			Define(Name());
		else
			m_start = new_label();
		m_env = new MetaObj[n];
		int k = (m_clo.StaClosureType() != null ? 1 : 0) + (m_clo.DynClosureType() != null ? 1 : 0);
		for (int i = 0; i < n; i++) {
			void* v = Param(args, i);
			if (m_group != null || m_params[i] == IlAsm.VoidType())
				m_env[i] = MetaObj.NewMetaObj(v, DefineLocal(v));
			else
				m_env[i] = new ArgVar(v, k++);
		}
	}

	static void* Param(Vector args, int i) { return (void*)(uint)((int*)args.m_begin)[i]; }

	public override MetaObj[] CreateParameterEnv(Vector args) { return m_env; }

	public override MethodInfo GetMethod(bool may_emit) { return m_mi; }

	public override Type ReturnType() { return m_ret; }

	public override Type[] MplParameterTypes() { return m_params; }

	public override int Arity() { return m_params.Length; }

	public override Type ClosureType() { return m_clo.GetInstanceType(); }

	public override bool LdClosure(IlEmit emit) {
		if (m_group != null)
			return false;
		if (m_clo.StaClosureType() != null)
			IlAssembler().ModuleClosure().LdVal(emit);
		return LdClosureRecord(emit);
	}

	public override bool LdClosureRecord(IlEmit emit) {
		if (m_group != null || !m_clo.HasInstance())
			return false;
		m_clo.LdVal(emit);
		return true;
	}

	/// <summary>
	/// IL cannot take the token of a DynamicMethod, so in lightweight mode a function of more than
	/// maxargs parameters is built from its delegate in the record too.
	/// </summary>
	public override void EmitFunctionValue(IlEmit emit) {
		if (Arity() <= maxargs() || m_clo.StaClosureType() == null) {
			base.EmitFunctionValue(emit);
			return;
		}
		LdDelegate(emit);
		bool clo = LdClosureRecord(emit);
		emit.emit_word(Arity() + (clo ? 1 : 0));
		emit.emit_instr(OpCodes.Newobj, clo ? Mpl.Run.Function.CloCtor(ClosureType()) : Mpl.Run.Function.FcnCtor);
	}

	/// <summary>
	/// An inline function is reached by storing the arguments and jumping, and so is a function
	/// that calls itself in tail position; anything else is a call.
	/// </summary>
	public override void CallFunc(IlEmit emit, int nargs, bool tail, Tag* einfo, Type return_type, Type[] parameters) {
		if (m_group != null || (tail && emit == this)) {
			for (int i = nargs - 1; i >= 0; i--)
				m_env[i].StVal(emit);
			IlAssembler().Context().EmitBranch(emit, m_group != null ? m_group : m_clo, m_start);
			return;
		}
		if (tail)
			emit.emit_tailcall();
		emit.emit_call(einfo, OpCodes.Call, m_mi);
	}

	/// <summary>
	/// A traced body gets its trace-info local, and a function's prolog probes the stack before the
	/// start that self tail calls jump to. In the region format code follows every call (the stack
	/// probe, the value assertion), so no call is a tail call; the update code is traced and runs in
	/// a protected region that EmitEpilog closes.
	/// </summary>
	public override void EmitProlog(IlAsm bcasm, bool function) {
		if (bcasm.CompilationFlags(1)) {
			SetProtected(true);
			if (!function) {
				EnableTracing(true);
				m_result = DefineLocal(m_ret);
				m_end = emit_begin_exception_block();
			}
		}
		if (m_tracing && m_einfo_local == null)
			m_einfo_local = MetaObj.NewMetaObj("einfo", DefineLocal(IlAsm.IntType()));
		if (function)
			EmitStackProbe(bcasm, true);
		emit_label_def(m_start);
	}

	/// <summary>
	/// A function still open returns. The region format's update code ends its protected region: a
	/// runtime error escaping it is rethrown with the tag of the call in progress, then the result
	/// is returned.
	/// </summary>
	public override void EmitEpilog(IlAsm bcasm) {
		if (m_result == null || m_group != null) {
			if (Reachable()) {
				EmitStackProbe(bcasm, false);
				bcasm.Return();
			}
			return;
		}
		emit_begin_catch_block(typeof(Exception));
		m_einfo_local.LdVal(this);
		emit_rethrow();
		emit_end_exception_block();
		Ldloc(m_result);
		base.EmitReturn();
	}

	/// <summary>
	/// Inside the update code's protected region a return leaves it with the result.
	/// </summary>
	public override void EmitReturn() {
		if (m_result == null) {
			base.EmitReturn();
			return;
		}
		Stloc(m_result);
		emit_leave(m_end);
	}

	/// <summary>
	/// In the region format a method counts its depth in the runtime's stack depth: up on entry,
	/// raising past MaxStackDepth, and down on return.
	/// </summary>
	public override void EmitStackProbe(IlAsm bcasm, bool entering) {
		MetaObj depth = bcasm.ModuleContext().StackDepth();
		if (!ProbeStack || depth == null || m_group != null)
			return;
		depth.LdVal(this);
		emit_word(1);
		emit_instr(entering ? OpCodes.Add : OpCodes.Sub);
		depth.StVal(this);
		if (entering) {
			Label ok = new_label();
			depth.LdVal(this);
			emit_word(MaxStackDepth);
			emit_instr(OpCodes.Ble, ok);
			emit_raise("stack overflow");
			emit_label_def(ok);
		}
	}
}

unsafe partial class TopLevelVar {
	public TopLevelVar(string nm, FieldInfo field) : base(nm, field) { }
	public TopLevelVar(void* v, FieldInfo field) : base(v, field) { }
}

/// <summary>
/// A data constructor; how it builds and takes apart its values depends on the data type's
/// representation.
/// </summary>
unsafe abstract class Constructor : Callable {
	public Constructor(IlAsm il) : base(il, "constructor") { }

	/// <summary>
	/// A constructor used as a function value gets a method of the module closure that takes its
	/// parameters and builds the value with its own argument and call code.
	/// </summary>
	public override MethodInfo GetMethod(bool may_emit) {
		if (m_method != null)
			return m_method;
		Type[] p = MplParameterTypes();
		MethodFunction m = Clo().DefineMethodFunction(IlAsm.NewName(Name()), ReturnType(), p);
		LdFuncArg(m, ReturnType(), p);
		for (int i = 0, k = MethodParameterTypes().Length - p.Length; i < p.Length; i++) {
			BegArg(m, i, p.Length);
			m.Ldarg(k + i);
			EndArg(m, i, p[i], p.Length);
		}
		CallFunc(m, p.Length, false, null, ReturnType(), p);
		m.EmitReturn();
		m_method = m.GetMethod(true);
		return m_method;
	}

	/// <summary>
	/// A nullary constructor binds nothing.
	/// </summary>
	public virtual MetaObj[] Deconstruct(MetaObj loc, Vector vs) { return new MetaObj[0]; }

	public override void CallFunc(IlEmit emit, int nargs, bool tail, Tag* einfo, Type return_type, Type[] parameters) { LdVal(emit); }
}
}
