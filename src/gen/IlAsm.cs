using System;
using System.Collections;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using Mpl.Run;

using Hex;

namespace gen {
/// <summary>
/// The native proxy that the front end holds: the GC handle of its IlAsm at byte offset 8, the
/// previously current proxy at 12 and the inner (attachment) part at 16.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 24)]
struct AsmProxy {
	public int m_count;
	public int m_unused;
	public int m_handle;
	public int m_previous;
	public Attachment m_inner;
}

/// <summary>
/// The assembler as the front end sees it; its attachment part sits at byte offset 8.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 24)]
struct Asm {
	public int m_count;
	public int m_unused;
	public Attachment m_attachment;
}

/// <summary>
/// The caller's callback table, through which IlAsm asks about the caller's nodes: variables
/// (void*), constructors (void**), data types (void***) and terms (Term). A term is of kind TermName
/// (its text names a CLR type or a foreign name), TermFunction (parts: the parameter types, then
/// the result type) or TermData (the term's node is the data type).
/// </summary>
unsafe struct AstInfo {
	public void* VarName;
	public void* VarType;
	public void* VarExported;
	public void* ConTag;
	public void* ConArity;
	public void* ConField;
	public void* DataSize;
	public void* DataCon;
	public void* TermKind;
	public void* TermSize;
	public void* TermPart;
	public void* TermText;

	// Function pointers are kept untyped: Mono cannot lay out a field of function pointer type.
	public sbyte* GetVarName(void* v) { return ((delegate*<void*, sbyte*>)VarName)(v); }
	public Term GetVarType(void* v) { return ((delegate*<void*, Term>)VarType)(v); }
	public bool GetVarExported(void* v) { return ((delegate*<void*, bool>)VarExported)(v); }
	public int GetConTag(void** c) { return ((delegate*<void**, int>)ConTag)(c); }
	public int GetConArity(void** c) { return ((delegate*<void**, int>)ConArity)(c); }
	public Term GetConField(void** c, int i) { return ((delegate*<void**, int, Term>)ConField)(c, i); }
	public int GetDataSize(void*** d) { return ((delegate*<void***, int>)DataSize)(d); }
	public void** GetDataCon(void*** d, int i) { return ((delegate*<void***, int, void**>)DataCon)(d, i); }
	public int GetTermKind(Term t) { return ((delegate*<Term, int>)TermKind)(t); }
	public int GetTermSize(Term t) { return ((delegate*<Term, int>)TermSize)(t); }
	public Term GetTermPart(Term t, int i) { return ((delegate*<Term, int, Term>)TermPart)(t, i); }
	public sbyte* GetTermText(Term t) { return ((delegate*<Term, sbyte*>)TermText)(t); }
}

/// <summary>
/// The IL assembler: a stack of compilation contexts over the module context, driven by the
/// Module1 forwarders.
/// </summary>
unsafe class IlAsm {
	public const int TermName = 0;
	public const int TermFunction = 1;
	public const int TermData = 2;

	static AstInfo* s_info;
	static int s_names;

	private AstInfo* m_info;
	private void* m_root;
	private CtxtMod m_mod;
	private Ctxt m_ctxt;
	private IlEmit m_emit;
	private Hashtable m_data = new Hashtable();
	private Hashtable m_cons = new Hashtable();

	public IlAsm(TypeBuilder tb, void* root, AstInfo* astInfo, bool region_format) {
		m_info = s_info = astInfo;
		m_root = root;
		m_mod = new CtxtMod(this, region_format, tb);
		PushCtxt(m_mod);
	}

	// ------ errors and the caller's nodes ------

	public static void Raise(string msg) { throw new InvalidOperationException(msg); }

	public static string Name(void* v) { return new string(s_info->GetVarName(v)); }

	public static string NewName(string nm) { return nm + "_" + ++s_names; }

	public static bool Exported(void* v) { return s_info->GetVarExported(v); }

	public static Type GetValueType(void* v) { return TranslateType(s_info->GetVarType(v)); }

	public static Type GetFunctionReturnType(void* f, int nargs) { return GetReturnType(s_info->GetVarType(f), (uint)nargs); }

	public static int GetTag(void** c) { return s_info->GetConTag(c); }

	public static int Arity(void** c) { return s_info->GetConArity(c); }

	public static Type[] GetConParameters(void** c) {
		Type[] p = new Type[Arity(c)];
		for (int i = 0; i < p.Length; i++)
			p[i] = TranslateType(s_info->GetConField(c, i));
		return p;
	}

	static string Text(Term t) { return new string(s_info->GetTermText(t)); }

	// ------ types ------

	public static Type VoidType() { return typeof(void); }
	public static Type ObjType() { return typeof(object); }
	public static Type DblType() { return typeof(double); }
	public static Type IntType() { return typeof(int); }
	public static Type FcnType() { return typeof(Function); }
	public static Type DelegateType() { return typeof(Delegate); }
	public static ConstructorInfo NumValCtor() { return typeof(NumVal).GetConstructor(new Type[] { typeof(double), typeof(double) }); }

	/// <summary>
	/// A name term names a CLR type (the runtime's types by their full name too), a function type is
	/// a function object, and a data type is its representation.
	/// </summary>
	public static Type TranslateType(Term t) {
		switch (s_info->GetTermKind(t)) {
		case TermFunction:
			return FcnType();
		case TermData:
			return DataRepOf((void***)t.m_node).m_type;
		default:
			string nm = Text(t);
			Type ty = Type.GetType(nm) ?? typeof(Function).Assembly.GetType(nm);
			if (ty == null)
				Raise("unknown type " + nm);
			return ty;
		}
	}

	/// <summary>
	/// The result of applying a function of type ty to n arguments: a function object when fewer
	/// than its parameters, the result type's own result when more. A type that is no function
	/// type gives object.
	/// </summary>
	public static Type GetReturnType(Term ty, uint n) {
		if (s_info->GetTermKind(ty) != TermFunction)
			return n == 0 ? TranslateType(ty) : ObjType();
		uint k = (uint)s_info->GetTermSize(ty) - 1;
		if (n < k)
			return FcnType();
		Term r = s_info->GetTermPart(ty, (int)k);
		return n == k ? TranslateType(r) : GetReturnType(r, n - k);
	}

	public static Type[] GetParameterTypes(Term ty, uint n) {
		Type[] p = new Type[n];
		for (uint i = 0; i < n; ) {
			if (s_info->GetTermKind(ty) != TermFunction) {
				for (; i < n; i++)
					p[i] = ObjType();
				break;
			}
			int k = s_info->GetTermSize(ty) - 1;
			for (int j = 0; j < k && i < n; j++, i++)
				p[i] = TranslateType(s_info->GetTermPart(ty, j));
			ty = s_info->GetTermPart(ty, k);
		}
		return p;
	}

	public static Type[] GetParameterTypes(MethodInfo mi) { return GetParameterTypes(mi, true); }

	/// <summary>
	/// An instance method takes its receiver as the first parameter.
	/// </summary>
	public static Type[] GetParameterTypes(MethodInfo mi, bool is_static) {
		ParameterInfo[] pi = mi.GetParameters();
		int k = is_static ? 0 : 1;
		Type[] p = new Type[pi.Length + k];
		if (!is_static)
			p[0] = mi.DeclaringType;
		for (int i = 0; i < pi.Length; i++)
			p[i + k] = pi[i].ParameterType;
		return p;
	}

	// ------ the context stack ------

	public IlEmit Emitter() { return m_emit; }

	public void SetEmitter(IlEmit emit) { m_emit = emit; }

	public Closure ModuleClosure() { return m_mod.ModuleClosure(); }

	public CtxtMod ModuleContext() { return m_mod; }

	public Ctxt Context() { return m_ctxt; }

	public bool CompilationFlags(int flag) { return (m_mod.CompilationFlags() & flag) != 0; }

	void PushCtxt(Ctxt c) {
		m_ctxt = c;
		c.BegCtxt(this);
	}

	/// <summary>
	/// The parent is current while the context ends, so a return it emits (CtxtTry) goes outward.
	/// </summary>
	public void PopCtxt() {
		Ctxt c = m_ctxt;
		m_ctxt = c.Parent();
		c.EndCtxt(this);
	}

	public void Return() { m_ctxt.EmitReturn(m_emit); }

	/// <summary>
	/// Closes every open context and the module. In lightweight mode the root slot receives a GC
	/// handle of the update delegate.
	/// </summary>
	public void Finish() {
		while (m_ctxt != null)
			PopCtxt();
		if (m_root != null)
			*(int*)m_root = (int)(IntPtr)GCHandle.Alloc(m_mod.UpdateDelegate());
	}

	// ------ what the forwarders call ------

	public void beg_fix(bool is_continuation, Vector functions, Vector free) { PushCtxt(new CtxtFix(m_ctxt, this, is_continuation, &functions, &free)); }

	public void end_fix() { PopCtxt(); }

	public void def_function(int i, Vector parameters, Tag* einfo) { m_ctxt.DeclareFunction(i, parameters, einfo); }

	public void beg_function(Vector parameters, Tag* einfo) { PushCtxt(new CtxtLam(m_ctxt, m_ctxt.BegFunction(), parameters, einfo)); }

	public void end_function() {
		PopCtxt();
		m_ctxt.EndFunction();
	}

	public void beg_fix_body() { ((CtxtFix)m_ctxt).BegFixBody(this); }

	public void end_fix_body() { ((CtxtFix)m_ctxt).EndFixBody(this); }

	public void beg_let(void* v) { PushCtxt(new CtxtLet(m_ctxt, v)); }

	public void end_let() { PopCtxt(); }

	public void beg_app(Term f, Term ty, int n, bool tail, Tag* einfo) { App((MetaObj)ForeignValue(Text(f)), ty, n, tail, einfo); }

	public void beg_app(void* f, Term ty, int n, bool tail, Tag* einfo) { App(m_ctxt.lookup(f), ty, n, tail, einfo); }

	/// <summary>
	/// A primitive of the runtime's table: late bound when it names a foreign member, inline code
	/// when it has opcodes or a code object and gets all its arguments, else a call of its method.
	/// </summary>
	public void beg_app(int op, Term ty, int n, bool tail, Tag* einfo) {
		Primitive p = Primitive.Table[op];
		MetaObj f;
		if (p.m_foreign != null)
			f = new LateBoundMethod(p);
		else if ((p.m_opcodes != null || p.m_code != null) && n == p.m_method.GetParameters().Length)
			f = new IlOpCode(p);
		else
			f = new IlMethod(p);
		App(f, ty, n, tail, einfo);
	}

	public void beg_app(void** op, Term ty, int n, bool tail, Tag* einfo) { App(GetConRep(op), ty, n, tail, einfo); }

	public void beg_app(Term ty, int n, bool tail, Tag* einfo) { App(null, ty, n, tail, einfo); }

	void App(MetaObj f, Term ty, int n, bool tail, Tag* einfo) { PushCtxt(new CtxtApp(m_ctxt, f, n, ty, tail, einfo)); }

	public void beg_args() { m_ctxt.BegArgs(this); }

	public void beg_arg(Term ty) { m_ctxt.BegArg(this); }

	public void end_arg(Term ty) { m_ctxt.EndArg(this, ty); }

	public void Throw(sbyte* x) { m_emit.emit_raise(new string(x)); }

	public void Push(int x) { m_emit.emit_word(x); }

	public void Push(double x) { m_emit.emit_double(x); }

	public void Push(void** x) { GetConRep(x).LdVal(m_emit); }

	/// <summary>
	/// A name term is pushed as its text.
	/// </summary>
	public void Push(Term x) { m_emit.emit_string(Text(x)); }

	public void Push(double re, double im) { m_mod.MplConstant(re, im).LdVal(m_emit); }

	public void Push(void* v) { m_ctxt.lookup(v).LdVal(m_emit); }

	public void Link(Term name) { ((MetaObj)ForeignValue(Text(name))).LdVal(m_emit); }

	/// <summary>
	/// Defines a dynamic variable of the module with the value on the stack.
	/// </summary>
	public void DynamicDef(void* v, int ord) { m_mod.DefineDynamicVariable(v, ord).StVal(m_emit); }

	public object ForeignValue(string name) {
		ResolvedForeignId id = ResolvedForeignId.ResolveForeignId(name);
		if (id == null)
			Raise("unknown foreign name " + name);
		return id.CreateMetaObj(this);
	}

	public void beg_case(void*** dp, int nalts) { PushCtxt(new CtxtCase(m_ctxt, GetDataRep(dp), nalts)); }

	public void beg_alt(void** c, Vector vs) { m_ctxt.BegConstructorAlternative(this, c, vs); }

	public void beg_alt(void** c) { m_ctxt.BegConstructorAlternative(this, c); }

	public void beg_alt(int x) { m_ctxt.BegLiteralAlternative(this, x); }

	public void beg_alt(double x) { m_ctxt.BegLiteralAlternative(this, x); }

	public void beg_default() { m_ctxt.BegDefaultAlternative(this); }

	public void beg_exception_block(Type ty) { PushCtxt(new CtxtTry(m_ctxt, ty)); }

	public void beg_catch_block(void* v) { ((CtxtTry)m_ctxt).BegHandler(this, v); }

	public void end_exception_block() { PopCtxt(); }

	// ------ data types ------

	static DataRep DataRepOf(void*** dp) { return DataTypes.Rep(dp, s_info); }

	/// <summary>
	/// Derives the data type's representation and registers each of its constructors' for GetConRep.
	/// </summary>
	public DataRep GetDataRep(void*** dp) {
		DataRep rep = (DataRep)m_data[(IntPtr)dp];
		if (rep != null)
			return rep;
		rep = DataRepOf(dp);
		m_data[(IntPtr)dp] = rep;
		for (int i = 0; i < m_info->GetDataSize(dp); i++) {
			void** c = m_info->GetDataCon(dp, i);
			m_cons[(IntPtr)c] = DataTypes.NewConstructor(this, rep, c);
		}
		return rep;
	}

	public Constructor GetConRep(void** c) {
		Constructor con = (Constructor)m_cons[(IntPtr)c];
		if (con == null)
			Raise("constructor of an unknown data type");
		return con;
	}
}
}
