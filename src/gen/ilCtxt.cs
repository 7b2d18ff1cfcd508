/*
 * Defines the pieces the IL generator uses to build, take apart and call values, and the nested
 * contexts that drive emission. Constructor subclasses describe how a data constructor's value is
 * represented, and Callable subclasses emit calls to a .NET method, an inline opcode sequence, or
 * a foreign value resolved on first use. Ctxt subclasses form a parent chain: each emits code in
 * its BegCtxt and EndCtxt hooks, and its lookup falls back to the parent for variables it does not
 * bind. The ForeignField, ForeignMethod and ForeignCtor classes turn resolved foreign names into
 * MetaObjs.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using Mpl.Run;

using Hex;

namespace gen {
/// <summary>
/// Has no fields and no runtime value, so loading it emits nothing and deconstructing it binds
/// nothing. The first constructor ignores c, and only the second records a variable.
/// </summary>
unsafe class VoidConstructor : Constructor {
	public VoidConstructor(IlAsm il, void** c) : base(il) { }
	public VoidConstructor(IlAsm il, void* v) : base(il) { m_var = v; }
	public override void LdVal(IlEmit emit) {}
	public override int Arity() { return 0; }
	public override Type ReturnType() { return IlAsm.VoidType(); }
	public override Type[] MplParameterTypes() { return new Type [0]; }
	public override MetaObj[] Deconstruct(MetaObj loc, Vector vs) { return new MetaObj[0]; }
}

/// <summary>
/// Constructor with one field, represented by that field's own value. Value types are boxed to
/// object, and any other type is passed through as is.
/// </summary>
unsafe class BoxConstructor : Constructor {
	private Type m_box; // representationtype
	public BoxConstructor(IlAsm il, Type ty) : base(il) { m_box = ty; }
	/// <summary>
	/// The representation is the constructor's first declared parameter type.
	/// </summary>
	public BoxConstructor(IlAsm il, void** c) : base(il) { 
		Type[] p = IlAsm.GetConParameters(c);
		m_box = p[0];
	}
	/// <summary>
	/// The single argument is already on the stack, so applying the constructor emits no call.
	/// </summary>
	public override void CallFunc(IlEmit emit, int nargs, bool tail, Hex.Tag* einfo, Type return_type, Type[] parameters) {
		// Only value representation types need a box to match the object return type.
		if (m_box.IsValueType)
			emit.emit_instr(OpCodes.Box, m_box);
	}
	public override int Arity() { return 1; }
	public override Type ReturnType() { return IlAsm.ObjType(); }
	public override Type RepresentationType() { return m_box; }

	public override Type[] MplParameterTypes() { 
		Type[] p = new Type [1];
		p[0] = m_box;
		return p;
	}
	/// <summary>
	/// The box adds no layer: the scrutinee on the stack (loc is the emitter) is consumed as the
	/// single field, cast or unboxed to its type into a local that the bound variable names; with no
	/// variables it is dropped.
	/// </summary>
	public override MetaObj[] Deconstruct(MetaObj loc, Vector vs) { 
		IlEmit emit = (IlEmit)loc;
		// Has one slot per pattern variable, but only the first slot is filled, since the
		// constructor has one field.
		MetaObj[] v = new MetaObj [Module1.VectorSize(&vs)];
		if (v.Length == 0) {
			emit.emit_instr(OpCodes.Pop);
			return v;
		}
		emit.emit_instr(OpCodes.Unbox_Any, m_box);
		// The variable key is the first 32-bit entry in vs's buffer, widened to a pointer. The
		// local has the representation type, so the value just unboxed or cast fits it.
		v[0] = MetaObj.NewMetaObj((void*)(uint)((int*)vs.m_begin)[0], emit.DefineLocal(m_box));
		v[0].StVal(emit);
		return v;
	}
}

/// <summary>
/// Calls a reflected MethodInfo. Any convention other than FreeCall counts the receiver as an extra
/// argument: an instance method with 2 parameters has arity 3, and a free method with 2 has arity
/// 2.
/// </summary>
unsafe class IlMethod : Callable {
	internal const int InstanceCall = 1;
	internal const int FreeCall = 2;

	private int m_cc, m_arity;
	public IlMethod(string nm, MethodInfo mi, int cc) : base(nm, mi) {
		m_cc = cc;
		int static_correction = (cc == FreeCall
					 ? 0 : 1);
		m_arity = mi.GetParameters().Length + static_correction;
	}
	public IlMethod(Mpl.Run.Primitive prim) : base(prim.m_name, prim.m_method) {
		m_cc = FreeCall;
		m_arity = prim.m_method.GetParameters().Length;
	}
	public override int Arity() { return m_arity; }
	public override Type ReturnType() { return m_method.ReturnType; }
	public override Type[] MplParameterTypes() { 
		return IlAsm.GetParameterTypes(m_method
			, (m_cc == FreeCall));
	}
	public override MethodInfo GetMethod(bool may_emit) { return m_method; }

	public override void CallFunc(IlEmit emit, int nargs, bool tail, Tag* einfo, Type return_type, Type[] parameters) {
		// The tail prefix has to come immediately before the call instruction, so it is emitted
		// first.
		if (tail)
			emit.emit_tailcall();
		// Only InstanceCall dispatches virtually. Every other convention uses a direct call.
		OpCode oc = (m_cc == InstanceCall ? OpCodes.Callvirt : OpCodes.Call);
		emit.emit_call(einfo, oc, m_method);
	}
}

/// <summary>
/// Resolves a foreign name through the assembler on first use and forwards every operation to the
/// result.
/// </summary>
unsafe class LateBoundMethod : Callable {
	private string m_foreign;
	private Callable m_impl;
	public LateBoundMethod(Mpl.Run.Primitive prim) : base(prim.m_name, null) {
		m_foreign = prim.m_foreign;
		m_impl = null;
	}
	public Callable GetImpl() {
		if (m_impl != null)
			return m_impl;
		
		object x = IlAssembler().ForeignValue(m_foreign);
		// If the value is not a Callable, this yields null and m_impl stays null, so the lookup
		// runs again on the next call.
		m_impl = x as Callable;
		return m_impl;
	}
	public override int Arity() { return GetImpl().Arity(); }
	public override Type ReturnType() { return GetImpl().ReturnType(); }
	public override Type[] MplParameterTypes() { return GetImpl().MplParameterTypes(); }
	public override void CallFunc(IlEmit emit, int nargs, bool tail, Tag* einfo, Type return_type, Type[] parameters) {
		GetImpl().CallFunc(emit,nargs,tail,einfo,return_type,parameters);
	}
	public override MethodInfo GetMethod(bool may_emit) {
		MethodInfo mi = GetImpl().GetMethod(may_emit);
		// The base was built with a null method, so this stores the resolved method in it.
		m_method = mi;
		return mi;
	}
	public override object Invoke(object[] args) {
		return GetImpl().Invoke(args);
	}
}

/// <summary>
/// Expands a primitive inline instead of calling it. A Code object emits the IL itself and may also
/// emit IL around each argument; otherwise the fixed opcode list is emitted. m_method supplies only
/// the signature and arity, and tail calls are ignored.
/// </summary>
unsafe class IlOpCode : Callable {
	private OpCode[] m_op;
	private Mpl.Run.Code m_code;
	private int m_arity;

	public IlOpCode(Mpl.Run.Primitive p) : base(p.m_name, p.m_method) {
		m_op = p.m_opcodes;
		m_code = p.m_code;
		m_arity = p.m_method.GetParameters().Length;
	}
	public override int Arity() { return m_arity; }
	public override Type ReturnType() { return m_method.ReturnType; }
	public override Type[] MplParameterTypes() { return IlAsm.GetParameterTypes(m_method); }
	public override MethodInfo GetMethod(bool may_emit) { return m_method; }

	public override void CallFunc(IlEmit emit, int nargs, bool tail, Tag* einfo, Type return_type, Type[] parameters) {
		if (m_code != null)
			m_code.EmitCode(emit.GetIlGenerator());
		else
			for (int i = 0; i < m_op.Length; i++) 
				emit.emit_instr(m_op[i]);
	}

	public override void BegArg(IlEmit emit, int i, int nargs) {
		if (m_code != null)
			m_code.BegArg(emit.GetIlGenerator(), i);
	}

	public override void EndArg(IlEmit emit, int i, Term ty, int nargs) {
		if (m_code != null)
			m_code.EndArg(emit.GetIlGenerator(), i);
	}

	public override void EndArg(IlEmit emit, int i, System.Type ty, int nargs) {
		if (m_code != null)
			m_code.EndArg(emit.GetIlGenerator(), i);
	}
}

/// <summary>
/// Emits an application of m_func to m_nargs arguments. The expected order is BegCtxt, then
/// BegArgs, then one BegArg/EndArg pair per argument, then EndCtxt. The return and parameter types
/// come from the function's term type, cut to nargs.
/// </summary>
unsafe class CtxtApp : Ctxt {
	private Type m_ret;
	private Type[] m_params;
	private MetaObj m_func;
	private int m_nargs, m_arg;
	private bool m_tail;
	private Tag* m_einfo;

	public CtxtApp(Ctxt parent, MetaObj func, int nargs, Term ty, bool tail_call, Tag* einfo) : base(parent) {
		m_func = func;
		m_nargs = nargs;
		m_arg = 0;
		m_tail = tail_call;
		m_einfo = einfo;

		m_ret = IlAsm.GetReturnType(ty, (uint)nargs);
		m_params = IlAsm.GetParameterTypes(ty, (uint)nargs);
	}
	public override void BegCtxt(IlAsm bcasm) { 
		// A null func means the function is computed inside this context, so its value reaches the
		// stack only before BegArgs.
		if (m_func != null)
			m_func.LdFuncArg(bcasm.Emitter(), m_ret, m_params);
	}
	public override void EndCtxt(IlAsm bcasm) {
		m_func.ApplyFunc(bcasm.Emitter(), m_nargs, m_tail, m_einfo, m_ret, m_params);
	}
	public override void BegArgs(IlAsm bcasm) {
		// Moves the function value from the stack into a local, so it can be reloaded in the
		// position the call sequence needs; a known function was loaded by BegCtxt already.
		if (m_func != null)
			return;
		m_func = MetaObj.NewMetaObj("func",bcasm.Emitter().DefineLocal(IlAsm.ObjType()));
		m_func.StVal(bcasm.Emitter());
		m_func.LdFuncArg(bcasm.Emitter(), m_ret, m_params);

		// When there are more arguments than the function's direct limit, an object array sized to
		// all of them is pushed. For example, 5 arguments with a limit of 3 give newarr object[5].
		// This happens only for a function computed at run time.
		int mn = m_nargs;
		if (mn > m_func.maxargs()) {
			bcasm.Emitter().emit_word(mn);
			bcasm.Emitter().emit_instr(OpCodes.Newarr,typeof(object));
		}
	}
	public override void BegArg(IlAsm bcasm) {
		m_func.BegArg(bcasm.Emitter(), m_arg, m_nargs);
	}
	public override void EndArg(IlAsm bcasm, Term ty) {
		m_func.EndArg(bcasm.Emitter(), m_arg, ty, m_nargs);
		// Arguments are numbered by the order of calls, so the pairs must come strictly in
		// argument order.
		m_arg++;
	}
	public virtual void EndArg(IlAsm bcasm, System.Type ty) {
		m_func.EndArg(bcasm.Emitter(), m_arg, ty, m_nargs);
		m_arg++;
	}
}


/// <summary>
/// Emits the dispatch for a case over the value on the stack, using a strategy chosen by the data
/// category. m_label holds one entry label per constructor tag, and m_occurs marks the tags that
/// have an explicit alternative. Each alternative after the first first branches to m_k_label, the
/// join point, then defines its own entry label. The first alternative emits the test that jumps to
/// those labels.
/// </summary>
unsafe class CtxtCase : Ctxt {
	public const uint MinTaggedSpan = 4;

	private const int CatVoid = 1;
	private const int CatBool = 2;
	private const int CatEnum = 3;
	private const int CatOpaque = 4;
	private const int CatData = 5;
	private const int CatRecord = 6;
	private const int CatObject = 7;
	private const int CatTagged = 8;
	private const int CatVoidp = 9;

	private DataRep m_data;
	private Label[] m_label;
	private bool[] m_occurs;
	private bool m_default;
	private int m_alt_index;
	private int m_nalts;
	private MetaObj[] m_env;
	private Label m_k_label;
	private bool m_k_label_used;

	public CtxtCase(Ctxt parent, DataRep data, int nalts) : base(parent) {
		m_data = data;
		m_default = false;
		m_alt_index = 0;
		m_nalts = nalts;
		m_env = null;
		m_k_label_used = false;
		// Both arrays are indexed by constructor tag, so every tag must be below span.
		int span = data.m_span;
		m_label = new Label [span];
		m_occurs = new bool [span];
	}
	public override void BegCtxt(IlAsm bcasm) { 
		m_k_label = bcasm.Emitter().new_label();
	}
	public override void EndCtxt(IlAsm bcasm) { 
		// With no default, a raising default is added when fewer alternatives than constructors
		// were given. An opaque type always gets one, since its values cannot be listed. For
		// example, span 3 with 2 alternatives gives m_alt_index 2, which is below 3, so a default
		// is added.
		if (!m_default && (m_alt_index < m_data.m_span || m_data.m_category==CatOpaque)) {
			m_nalts++;
			BegDefaultAlternative(bcasm);
			bcasm.Emitter().emit_raise("pattern match exception");
		}
		// The join label is defined only if some branch targeted it, which emit_branch reports.
		if (m_k_label_used)
			bcasm.Emitter().emit_label_def(m_k_label);
	}

	public override void BegConstructorAlternative(IlAsm bcasm, void** c, Vector vs) {
		BegConstructorAlternative(bcasm, c);
		// The dispatch runs first, through the overload that clears m_env. The fields are then
		// bound from the value left on the stack.
		m_env = bcasm.GetConRep(c).Deconstruct(bcasm.Emitter(), vs);
	}
	public override void BegConstructorAlternative(IlAsm bcasm, void** c) {
		++m_alt_index;
		m_env = null;
		IlEmit emit = bcasm.Emitter();

		int i = IlAsm.GetTag(c);
		m_occurs[i] = true;

		// Only the first alternative emits the test. Later alternatives just define the labels
		// that test jumps to.
		if (m_alt_index == 1) {
			switch (m_data.m_category) {
			case CatVoid:
				emit.emit_instr(OpCodes.Pop);
				break;

			case CatBool:
			{
				// Takes only two tags: a nonzero tag matches a nonzero value. For a first tag of
				// 1, Brfalse sends a zero value to m_label[0].
				Label lab = emit.new_label();
				m_label[i == 0 ? 1 : 0] = lab;
				OpCode oc = (i != 0 ? OpCodes.Brfalse : OpCodes.Brtrue);
				emit.emit_instr(oc, lab);
				break;
			}

			case CatData:
			{
				// The copy keeps the value for deconstruction. A constructor with fields matches a
				// non-null value, and the nullary one matches null, after which the leftover copy
				// is popped.
				emit.emit_instr(OpCodes.Dup);

				Label lab = emit.new_label();
				m_label[i == 0 ? 1 : 0] = lab;
				int a = IlAsm.Arity(c);
				OpCode oc = (a != 0 ? OpCodes.Brfalse : OpCodes.Brtrue);
				emit.emit_instr(oc, lab);

				if (a == 0)
					emit.emit_instr(OpCodes.Pop);

				break;
			}

			case CatObject:
			{
				// Type tests form a chain: a failed Isinst goes to m_label[0], which the next
				// alternative defines and then points at its own test.
				Label lab = emit.new_label();
				m_label[0] = lab;
				emit.emit_instr(OpCodes.Dup);
				Type t = bcasm.GetConRep(c).RepresentationType();
				emit.emit_instr(OpCodes.Isinst, t);
				emit.emit_instr(OpCodes.Brfalse, m_label[0]);
				if (IlAsm.Arity(c) == 0)
					emit.emit_instr(OpCodes.Pop);
				break;
			}

			case CatEnum:
			case CatTagged:
				// normal alternative (0-tag switch)

				if (m_data.m_category == CatTagged)
					emit.emit_instr(OpCodes.Dup);

				// Every tag gets a label for the switch, and the first alternative's label is
				// placed right after it. A tagged value was duplicated because Ldfld consumes one
				// copy, and the kept copy is needed for its fields. An enum's value is fully
				// consumed.
				for (int n = 0; n < m_data.m_span; n++) {
					Label lab = emit.new_label();
					m_label[n] = lab;
				}

				emit.emit_instr(OpCodes.Ldfld, Mpl.Run.Rts.TagField());
				emit.emit_instr(OpCodes.Switch, m_label);
				emit.emit_label_def(m_label[i]);

				if (m_data.m_category == CatTagged && IlAsm.Arity(c) == 0)
					emit.emit_instr(OpCodes.Pop);
				break;
			}
		} else {
			// Ends the previous alternative by jumping to the join point.
			m_k_label_used |= emit.emit_branch(m_k_label);
			switch (m_data.m_category) {
			case CatBool:
			case CatEnum:
				// The bool and enum tests consumed the value, so nothing is left to pop.
				emit.emit_label_def(m_label[i]);
				break;

			case CatData:
			case CatTagged:
				emit.emit_label_def(m_label[i]);
				if (IlAsm.Arity(c) == 0)
					emit.emit_instr(OpCodes.Pop);
				break;

			case CatObject:
				emit.emit_label_def(m_label[0]);
				// Middle alternatives re-test the type. The last one is reached only after every
				// earlier test failed, so it needs no test.
				if (m_alt_index < m_data.m_span) {
					emit.emit_instr(OpCodes.Dup);
					Type typ = bcasm.GetConRep(c).RepresentationType();
					emit.emit_instr(OpCodes.Isinst, typ);
					Label lab = emit.new_label();
					m_label[0] = lab;
					emit.emit_instr(OpCodes.Brfalse, m_label[0]);
				}
				if (IlAsm.Arity(c) == 0)
					emit.emit_instr(OpCodes.Pop);
				break;
			}
		}
	}

	public override void BegLiteralAlternative(IlAsm bcasm, double d) {
		IlEmit emit = bcasm.Emitter();
		int i = ++m_alt_index;
		m_env = null;
		if (i != 1) {
			m_k_label_used |= emit.emit_branch(m_k_label);
			emit.emit_label_def(m_label[0]);
		}
		// Compares a copy with the literal. On a mismatch the copy is left for the next
		// alternative, which defines m_label[0]; on a match it is popped.
		emit.emit_instr(OpCodes.Dup);

		Label lab = emit.new_label();
		m_label[0] = lab;
		emit.emit_double(d);
		emit.emit_instr(OpCodes.Bne_Un, m_label[0]);
		emit.emit_instr(OpCodes.Pop);
	}

	public override void BegLiteralAlternative(IlAsm bcasm, int i) {
		IlEmit emit = bcasm.Emitter();
		int j = ++m_alt_index;
		m_env = null;

		if (j > 1) {
			m_k_label_used |= emit.emit_branch(m_k_label);
			emit.emit_label_def(m_label[0]);
		}

		emit.emit_instr(OpCodes.Dup);

		Label lab = emit.new_label();
		m_label[0] = lab;
		// Zero needs no constant load: Brtrue skips to the next alternative on any nonzero value.
		// A literal such as 5 uses ldc 5 with bne.un.
		if (i != 0) {
			emit.emit_word(i);
			emit.emit_instr(OpCodes.Bne_Un, m_label[0]);
		} else {
			emit.emit_instr(OpCodes.Brtrue, m_label[0]);
		}
		emit.emit_instr(OpCodes.Pop);
	}

	public override void BegDefaultAlternative(IlAsm bcasm) {
		++m_alt_index;
		m_env = null;
		m_default = true;

		IlEmit emit = bcasm.Emitter();

		// A lone default only discards the scrutinee. Voidp values are not popped.
		if (m_alt_index == 1) {
			if (m_data.m_category != CatVoidp)
				emit.emit_instr(OpCodes.Pop);
			return;
		}

		m_k_label_used |= emit.emit_branch(m_k_label);

		switch (m_data.m_category) {
		case CatBool:
		case CatEnum:
		case CatData:
		case CatTagged:
			// Every tag with no explicit alternative has its switch target or branch target
			// defined here, so it reaches the default.
			for (int i = 0; i < m_data.m_span; i++)
				if (!m_occurs[i]) {
					m_occurs[i] = true;
					emit.emit_label_def(m_label[i]);
				}
			break;

		case CatOpaque:
		case CatObject:
			emit.emit_label_def(m_label[0]);
			break;

		case CatRecord:
			break;
		}

		// Bool and enum tests consumed the value, so only the other categories pop it.
		if (m_data.m_category != CatBool && m_data.m_category != CatEnum)
				emit.emit_instr(OpCodes.Pop);
	}

	/// <summary>
	/// Variables bound by the current alternative shadow the outer ones.
	/// </summary>
	public override MetaObj lookup(void* var) {
		if (m_env != null) {
			MetaObj imo = local_lookup(m_env, m_env.Length, var);
			if (imo != null)
				return imo;
		}
		return Parent().lookup(var);
	}

	public int Span() { return m_data.m_span; }

	public override bool Alternative() {
		// A single-constructor case does not branch by itself, so the answer comes from the
		// parent.
		return (m_data.m_span == 1 ? Parent().Alternative() : true);
	}
}
		

unsafe partial class CtxtFix : Ctxt {
	/// <summary>
	/// Binds a group of functions defined together. m_fix_env holds the functions, m_free_env holds
	/// captured variables, and m_emit is the emitter the enclosing code resumes with in BegFixBody.
	/// </summary>
	private MetaObj[] m_free_env;
	private MetaObj[] m_fix_env;
	private int m_captured;
	private bool m_continuation;
	private Label m_fix_body_label;
	private bool m_assembling_body;
	private int m_assembling_lambda;
	private IlEmit m_emit;
	private IlAsm m_asm;
	private Closure m_clo;

	public unsafe CtxtFix(Ctxt parent, IlAsm bcasm, bool is_continuation, Vector* fix_vars, Vector* free_vars) : base(parent) {
		m_captured = 0;
		m_continuation = is_continuation;
		m_assembling_body = false;
		m_assembling_lambda = 0;
		m_emit = bcasm.Emitter();
		m_asm = bcasm;
		CreateEnv(*fix_vars, *free_vars, bcasm);
	}

	public int Nfuncs() { return m_fix_env.Length; }

	/// <summary>
	/// While the body is being assembled, names resolve to the fix functions and then the parent
	/// chain. Inside the functions, a continuation falls back to the parent, while any other
	/// function checks its captured free variables and then Root, skipping the enclosing scopes.
	/// </summary>
	public override MetaObj lookup(void* var) {
		if (m_assembling_body) {
			MetaObj imo = local_lookup(m_fix_env, m_fix_env.Length, var);
			if (imo != null)
				return imo;
			return Parent().lookup(var);
		}
		MetaObj fun = local_lookup(m_fix_env, m_fix_env.Length, var);
		if (fun != null)
			return fun;
		if (m_continuation)
			return Parent().lookup(var);
		MetaObj mo = local_lookup(m_free_env, m_free_env.Length, var);
		if (mo != null)
			return mo;
		return Root().lookup(var);
	}

	public override void BegCtxt(IlAsm bcasm) {
		// Continuation code is emitted inline, so a branch jumps over it to the body label that
		// BegFixBody defines.
		if (m_continuation) {
			m_fix_body_label = m_emit.new_label();
			m_emit.emit_branch(m_fix_body_label);
		}
	}

	public override void EmitReturn(IlEmit emit) {
		// Only code inside the functions of a fix that is not a continuation returns directly,
		// after a value assertion.
		if (!m_assembling_body && !m_continuation) {
			emit.emit_value_assertion();
			emit.emit_return();
		} else
			Parent().EmitReturn(emit);
	}

	public override void EmitBranch(IlEmit emit, Closure clo, Label lab) {
		// A jump to this fix's closure stays local. Any other closure is handled by the parent.
		if (m_clo==clo)
			emit.emit_branch(lab);
		else
			Parent().EmitBranch(emit,clo,lab);
	}

	public void EndFixBody(IlAsm bcasm) {
		m_assembling_body = false;
	}
	/// <summary>
	/// Switches back to the emitter captured at construction, since function contexts replace it.
	/// If the closure has an instance, it stores the instance from the stack into a local.
	/// </summary>
	public void BegFixBody(IlAsm bcasm) {
		if (m_continuation)
			m_emit.emit_label_def(m_fix_body_label);
		m_assembling_body = true;
		bcasm.SetEmitter(m_emit);
		if (m_clo.HasInstance()) {
			MetaObj it = MetaObj.NewMetaObj("clo",m_emit.DefineLocal(m_clo.GetInstanceType()));
			it.StVal(m_emit);
			m_clo.SetInstance(it);
		}
	}

	public override void DeclareFunction(int i, Vector args, Tag* einfo) {
		m_fix_env[i].DeclareFunction(args,einfo);
	}

	/// <summary>
	/// m_assembling_lambda counts the functions finished so far, so EndFunction must follow each
	/// function in order.
	/// </summary>
	public override IlEmit BegFunction() {
		return (m_fix_env[m_assembling_lambda] as IlEmit);
	}

	public override bool EndFunction() { 
		++m_assembling_lambda;
		return true;
	}
}


/// <summary>
/// Context for one function body. Its parameters form the local environment, and let variables
/// become locals of this function.
/// </summary>
unsafe class CtxtLam : Ctxt {
	private const int TraceFlag = 1;

	private IlEmit m_func;
	private MetaObj[] m_env;
	private Tag* m_einfo;
	private bool m_trace;
	private MetaObj m_einfo_local;

	public CtxtLam(Ctxt parent,IlEmit func, Vector args, Tag* einfo) : base(parent) {
		m_func = func;
		m_einfo = einfo;
		m_func.EnableTracing(ShouldTrace());
		m_env = func.CreateParameterEnv(args);
	}

	public override MetaObj lookup(void* v) {
		MetaObj[] mm = m_env;
		MetaObj imo = local_lookup(mm, mm.Length, v);
		if (imo != null)
			return imo;
		return Parent().lookup(v);
	}

	public override MetaObj DefineLetVar(string nm, Type ty) { 
		return MetaObj.NewMetaObj(nm, m_func.DefineLocal(ty));
	}

	public override MetaObj DefineLetVar(void* v) {
		LocalBuilder var = m_func.DefineLocal(IlAsm.GetValueType(v));
		return MetaObj.NewMetaObj(v, var);
	}

	/// <summary>
	/// All code inside this context goes to this function's emitter, starting with its prolog.
	/// </summary>
	public override void BegCtxt(IlAsm bcasm) {
		bcasm.SetEmitter(m_func);
		m_func.EmitProlog(bcasm,true);
	}

	public override void EndCtxt(IlAsm bcasm) {
		m_func.EmitEpilog(bcasm);
	}

	public override bool TopLevel() { return false; }
	public override bool Alternative() { return false; }

	/// <summary>
	/// A stack probe is emitted before the parent emits the actual return.
	/// </summary>
	public override void EmitReturn(IlEmit emit) {
		m_func.EmitStackProbe(emit.IlAssembler(),false);
		Parent().EmitReturn(emit);
	}

	private bool ShouldTrace() {
		// Tracing is on if the compilation flag is set or the function already had tracing
		// enabled.
		return (m_func.IlAssembler().CompilationFlags(TraceFlag) ? true : m_func.TracingEnabled());
	}
}

class ForeignField : ResolvedForeignId {
	private FieldInfo m_fi;
	public ForeignField(string id, FieldInfo fi) : base(id) {
		m_fi = fi;
		CacheId();
	}
	public override MetaObj CreateMetaObj(IlAsm bcasm) { return new StaticField(m_fi); }
}

class ForeignMethod : ResolvedForeignId {
	private MethodInfo m_mi;
	private string m_name;
	private int m_conv;
	public ForeignMethod(string id, string name, MethodInfo mi, int conv) : base(id) {
		m_mi = mi;
		m_name = name;
		m_conv = conv;
		CacheId();
	}
	// Convenience Constructor
	public ForeignMethod(string id, string name, MethodInfo mi) : base(id) {
		m_mi = mi;
		m_name = name;
		// Methods given without a convention are called as free functions.
		m_conv = IlMethod.FreeCall;
		CacheId();
	}
	public override MetaObj CreateMetaObj(IlAsm bcasm) { 
		return new IlMethod(m_name, m_mi, m_conv); 
	}
}

class ForeignCtor : ResolvedForeignId {
	private Type[] m_sig;
	private ConstructorInfo m_ci;
	public ForeignCtor(string id, Type[] sig, ConstructorInfo ci) : base(id) {
		m_sig = sig;
		m_ci = ci;
	        CacheId();
	}
	public override MetaObj CreateMetaObj(IlAsm bcasm) { return MetaObj.NewMetaObj(bcasm, m_ci, m_sig); }
}

/// <summary>
/// Binds one variable to the value on the stack at entry.
/// </summary>
unsafe class CtxtLet : Ctxt {
	private void* m_var;
	private MetaObj m_MetaObj;

	public CtxtLet(Ctxt parent, void* v) : base(parent) {
		m_var = v;
		m_MetaObj = null;
	}
	public override MetaObj lookup(void* key) {
		// Before BegCtxt runs, m_MetaObj is null, so looking up this variable returns null instead
		// of asking the parent.
		if (m_var == key)
			return m_MetaObj;
		else
			return Parent().lookup(key);
	}
	public override void BegCtxt(IlAsm bcasm) {
		m_MetaObj = DefineLetVar(m_var);
		// Pops the value left on the stack into the new local.
		m_MetaObj.StVal(bcasm.Emitter());

	}
	public override void EndCtxt(IlAsm bcasm) {
	}
}
}
