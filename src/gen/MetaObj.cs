using System;
using System.Reflection;
using System.Reflection.Emit;
using Mpl.Run;

using Hex;

namespace gen {
/// <summary>
/// Anything the code generator can name: a variable, a function, a closure or an emitter. The
/// defaults treat the object as a value holding a function object, which is applied through
/// Mpl.Run.Function.
/// </summary>
unsafe class MetaObj {
	protected void* m_var;
	private string m_name;

	public MetaObj() { }
	public MetaObj(string nm) { m_name = nm; }
	public MetaObj(void* v) { m_var = v; }

	public void* Var() { return m_var; }

	public string Name() { return m_name != null ? m_name : IlAsm.Name(m_var); }

	/// <summary>
	/// Beyond this many arguments, a function value takes its arguments in an object array.
	/// </summary>
	public int maxargs() { return Function.MaxArgs; }

	public virtual bool ModuleScope() { return false; }

	public virtual Type RepresentationType() { return m_var != null ? IlAsm.GetValueType(m_var) : IlAsm.ObjType(); }

	public virtual int Ordinal() { IlAsm.Raise("not implemented"); return 0; }

	/// <summary>
	/// A plain value has no known arity (-1), so it is always applied as a function object.
	/// </summary>
	public virtual int Arity() { return -1; }

	public virtual void LdVal(IlEmit emit) { IlAsm.Raise("not implemented"); }

	public virtual void StVal(IlEmit emit) { IlAsm.Raise("not implemented"); }

	public virtual object Invoke(object[] args) { IlAsm.Raise("not implemented"); return null; }

	/// <summary>
	/// Loads the function object; more than maxargs arguments go into a new object array. The
	/// function value that CtxtApp.BegArgs saved in a temporary (no variable) gets its array there.
	/// </summary>
	public virtual void LdFuncArg(IlEmit emit, Type return_type, Type[] parameters) {
		LdVal(emit);
		emit.emit_instr(OpCodes.Castclass, IlAsm.FcnType());
		if (parameters.Length > maxargs() && m_var != null) {
			emit.emit_word(parameters.Length);
			emit.emit_instr(OpCodes.Newarr, typeof(object));
		}
	}

	/// <summary>
	/// A call with as many arguments as the arity is direct; any other goes through the function object.
	/// </summary>
	public virtual void ApplyFunc(IlEmit emit, int nargs, bool tail, Tag* einfo, Type return_type, Type[] parameters) {
		if (Arity() == nargs)
			CallFunc(emit, nargs, tail, einfo, return_type, parameters);
		else
			CallFunctionObject(emit, tail, einfo, return_type, parameters);
	}

	public virtual void CallFunc(IlEmit emit, int nargs, bool tail, Tag* einfo, Type return_type, Type[] parameters) {
		CallFunctionObject(emit, tail, einfo, return_type, parameters);
	}

	/// <summary>
	/// Calls Function.Apply on the function object and the boxed arguments; the object result is
	/// unboxed to the expected type, or dropped for void.
	/// </summary>
	protected void CallFunctionObject(IlEmit emit, bool tail, Tag* einfo, Type return_type, Type[] parameters) {
		bool convert = return_type == IlAsm.VoidType() || return_type.IsValueType;
		if (tail && !convert)
			emit.emit_tailcall();
		emit.emit_call(einfo, OpCodes.Callvirt, Function.GetCallMethod(return_type, parameters));
		if (return_type == IlAsm.VoidType())
			emit.emit_instr(OpCodes.Pop);
		else if (return_type.IsValueType)
			emit.emit_instr(OpCodes.Unbox_Any, return_type);
	}

	public virtual void BegArg(IlEmit emit, int i, int nargs) {
		if (nargs > maxargs() && Arity() != nargs) {
			emit.emit_instr(OpCodes.Dup);
			emit.emit_word(i);
		}
	}

	public virtual void EndArg(IlEmit emit, int i, Term ty, int nargs) {
		EndArg(emit, i, IlAsm.TranslateType(ty), nargs);
	}

	/// <summary>
	/// Arguments of a call through a function object are boxed, and stored into the array when
	/// there are more than maxargs.
	/// </summary>
	public virtual void EndArg(IlEmit emit, int i, Type ty, int nargs) {
		if (Arity() == nargs)
			return;
		if (ty.IsValueType && ty != IlAsm.VoidType())
			emit.emit_instr(OpCodes.Box, ty);
		if (nargs > maxargs())
			emit.emit_instr(OpCodes.Stelem_Ref);
	}

	public virtual void DeclareFunction(Vector args, Tag* einfo) { IlAsm.Raise("not implemented"); }

	public virtual MetaObj[] CreateParameterEnv(Vector args) { IlAsm.Raise("not implemented"); return null; }

	public virtual void FinishClosure(IlAsm bcasm, bool region) { IlAsm.Raise("not implemented"); }

	public virtual void SetInstance(MetaObj instance) { IlAsm.Raise("not implemented"); }

	/// <summary>
	/// In the region format a value that leaves a function or is exported must be defined: a null
	/// reference raises. A function's value has the type its emitter returns, an exported value
	/// the type of the variable that stores it; only a typed reference is checked, since a value
	/// of type object may be null as a nullary constructor (DataTypes). Unreachable code gets no
	/// check: its label would make what follows reachable.
	/// </summary>
	public void emit_value_assertion() { emit_value_assertion(((IlEmit)this).ReturnType()); }

	public void emit_value_assertion(Type ty) {
		IlEmit emit = (IlEmit)this;
		if (!emit.IlAssembler().CompilationFlags(1) || !emit.Reachable() || ty.IsValueType || ty == IlAsm.ObjType())
			return;
		Label ok = emit.new_label();
		emit.emit_instr(OpCodes.Dup);
		emit.emit_instr(OpCodes.Brtrue, ok);
		emit.emit_raise("undefined value");
		emit.emit_label_def(ok);
	}

	public static MetaObj NewMetaObj(string nm, LocalBuilder local) { return new LocalVar(nm, local); }

	public static MetaObj NewMetaObj(void* v, LocalBuilder local) { return new LocalVar(v, local); }

	public static MetaObj NewMetaObj(IlAsm bcasm, ConstructorInfo ci, Type[] sig) { return new IlCtor(bcasm, ci, sig); }
}

/// <summary>
/// A .NET constructor applied as a function: newobj on its arguments.
/// </summary>
unsafe class IlCtor : Callable {
	private ConstructorInfo m_ctor;
	private Type[] m_sig;
	public IlCtor(IlAsm il, ConstructorInfo ci, Type[] sig) : base(il, ci.DeclaringType.Name) { m_ctor = ci; m_sig = sig; }
	public override int Arity() { return m_sig.Length; }
	public override Type ReturnType() { return m_ctor.DeclaringType; }
	public override Type[] MplParameterTypes() { return m_sig; }
	/// <summary>
	/// A constructor used as a function value gets a method of the module closure that calls it.
	/// </summary>
	public override MethodInfo GetMethod(bool may_emit) {
		if (m_method != null)
			return m_method;
		Type[] p = MethodParameterTypes();
		IlGenMethod gm = Clo().CreateMethod(IlAsm.NewName(Name()), ReturnType(), p);
		for (int i = p.Length - m_sig.Length; i < p.Length; i++)
			gm.IlGen().Emit(OpCodes.Ldarg, (short)i);
		gm.IlGen().Emit(OpCodes.Newobj, m_ctor);
		gm.IlGen().Emit(OpCodes.Ret);
		m_method = gm.Method();
		return m_method;
	}
	public override void CallFunc(IlEmit emit, int nargs, bool tail, Tag* einfo, Type return_type, Type[] parameters) {
		emit.emit_instr(OpCodes.Newobj, m_ctor);
	}
}

/// <summary>
/// How a data type is represented: the number of tags (span) and one of the categories of CtxtCase.
/// </summary>
class DataRep {
	public int m_span;
	public int m_category;
	public Type m_type;
	public DataRep(int span, int category, Type ty) { m_span = span; m_category = category; m_type = ty; }
}
}
