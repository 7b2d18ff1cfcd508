using System;
using System.Reflection.Emit;

using Hex;

namespace gen {
/// <summary>
/// A compilation context. IlAsm keeps them as a stack through the parent links; whatever a context
/// does not handle itself it passes on to its parent.
/// </summary>
unsafe class Ctxt {
	private Ctxt m_parent;

	public Ctxt(Ctxt parent) { m_parent = parent; }

	public Ctxt Parent() { return m_parent; }

	public Ctxt Root() { return m_parent == null ? this : m_parent.Root(); }

	/// <summary>
	/// Searches from the last entry, so a later binding of the same variable shadows an earlier one.
	/// </summary>
	public static MetaObj local_lookup(MetaObj[] env, int size, void* v) {
		for (int i = size - 1; i >= 0; i--)
			if (env[i] != null && env[i].Var() == v)
				return env[i];
		return null;
	}

	public virtual MetaObj lookup(void* v) { return m_parent.lookup(v); }

	public virtual void BegCtxt(IlAsm bcasm) { }

	public virtual void EndCtxt(IlAsm bcasm) { }

	public virtual bool TopLevel() { return m_parent.TopLevel(); }

	public virtual bool Alternative() { return m_parent.Alternative(); }

	public virtual MetaObj DefineLetVar(string nm, Type ty) { return m_parent.DefineLetVar(nm, ty); }

	public virtual MetaObj DefineLetVar(void* v) { return m_parent.DefineLetVar(v); }

	public virtual void EmitReturn(IlEmit emit) { m_parent.EmitReturn(emit); }

	/// <summary>
	/// The outermost context branches plainly; a try on the way turns it into a leave.
	/// </summary>
	public virtual void EmitBranch(IlEmit emit, Closure clo, Label lab) {
		if (m_parent != null)
			m_parent.EmitBranch(emit, clo, lab);
		else
			emit.emit_branch(lab);
	}

	public virtual void BegArgs(IlAsm bcasm) { IlAsm.Raise("arguments outside an application"); }

	public virtual void BegArg(IlAsm bcasm) { IlAsm.Raise("argument outside an application"); }

	public virtual void EndArg(IlAsm bcasm, Term ty) { IlAsm.Raise("argument outside an application"); }

	public virtual void BegConstructorAlternative(IlAsm bcasm, void** c, Vector vs) { IlAsm.Raise("alternative outside a case"); }

	public virtual void BegConstructorAlternative(IlAsm bcasm, void** c) { IlAsm.Raise("alternative outside a case"); }

	public virtual void BegLiteralAlternative(IlAsm bcasm, double d) { IlAsm.Raise("alternative outside a case"); }

	public virtual void BegLiteralAlternative(IlAsm bcasm, int i) { IlAsm.Raise("alternative outside a case"); }

	public virtual void BegDefaultAlternative(IlAsm bcasm) { IlAsm.Raise("alternative outside a case"); }

	public virtual void DeclareFunction(int i, Vector args, Tag* einfo) { IlAsm.Raise("function outside a fix"); }

	public virtual IlEmit BegFunction() { IlAsm.Raise("function outside a fix"); return null; }

	public virtual bool EndFunction() { IlAsm.Raise("function outside a fix"); return false; }
}

unsafe partial class CtxtFix {
	/// <summary>
	/// Makes the group's closure and its functions. A group that is not a continuation captures its
	/// free variables: their values are loaded here, in the enclosing code, into the closure
	/// instance that BegFixBody saves.
	/// </summary>
	void CreateEnv(Vector fix_vars, Vector free_vars, IlAsm bcasm) {
		m_clo = new FixClo(bcasm, bcasm.ModuleClosure());
		int nfix = (int)Module1.VectorSize(&fix_vars);
		int* fv = (int*)fix_vars.m_begin;
		m_fix_env = new MetaObj[nfix];
		for (int i = 0; i < nfix; i++)
			m_fix_env[i] = m_continuation ? new MethodFunction((void*)(uint)fv[i], m_emit, (FixClo)m_clo) : (MetaObj)m_clo.DefineMethodFunction((void*)(uint)fv[i]);

		int nfree = m_continuation ? 0 : (int)Module1.VectorSize(&free_vars);
		int* pv = (int*)free_vars.m_begin;
		m_free_env = new MetaObj[nfree];
		if (nfree == 0)
			return;
		m_emit.emit_word(nfree);
		m_emit.emit_instr(OpCodes.Newarr, typeof(object));
		for (int i = 0; i < nfree; i++) {
			void* v = (void*)(uint)pv[i];
			Type ty = IlAsm.GetValueType(v);
			m_emit.emit_instr(OpCodes.Dup);
			m_emit.emit_word(i);
			Parent().lookup(v).LdVal(m_emit);
			if (ty.IsValueType)
				m_emit.emit_instr(OpCodes.Box, ty);
			m_emit.emit_instr(OpCodes.Stelem_Ref);
			m_free_env[i] = new ElementVar(v, m_clo, i, ty);
		}
		((FixClo)m_clo).SetCaptured(nfree);
	}
}
}
