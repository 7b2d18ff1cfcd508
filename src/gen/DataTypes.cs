using System;
using System.Reflection;
using System.Reflection.Emit;
using Mpl.Run;

using Hex;

namespace gen {
/// <summary>
/// Derives a data type's representation from the constructors the caller reports, and gives each
/// constructor the matching Constructor.
/// </summary>
unsafe static class DataTypes {
	const int CatVoid = 1, CatBool = 2, CatEnum = 3, CatOpaque = 4, CatData = 5, CatRecord = 6, CatObject = 7, CatTagged = 8, CatVoidp = 9;

	/// <summary>
	/// No visible constructor: opaque, of span 1 (literal alternatives chain through one label).
	/// One constructor: voidp when nullary (no value at all), void when its fields are all void (a
	/// null), else a record. All nullary: bool for two, else an enum. One nullary and one with
	/// fields: data (the nullary one is null). One field each, of reference types none of which is
	/// assignable to another (so an isinst chain tells them apart): object. Else tagged data objects.
	/// </summary>
	public static DataRep Rep(void*** dp, AstInfo* info) {
		int span = info->GetDataSize(dp);
		int nullary = 0;
		bool objects = true, voids = true;
		Type[] seen = new Type[span];
		for (int i = 0; i < span; i++) {
			Type[] p = IlAsm.GetConParameters(info->GetDataCon(dp, i));
			if (p.Length == 0)
				nullary++;
			foreach (Type t in p)
				voids &= t == IlAsm.VoidType();
			objects &= p.Length == 1 && !p[0].IsValueType && p[0] != IlAsm.ObjType() && Array.FindIndex(seen, s => s != null && (s.IsAssignableFrom(p[0]) || p[0].IsAssignableFrom(s))) < 0;
			seen[i] = p.Length == 1 ? p[0] : null;
		}
		if (span == 0)
			return new DataRep(1, CatOpaque, IlAsm.ObjType());
		if (span == 1 && nullary == 1)
			return new DataRep(1, CatVoidp, IlAsm.VoidType());
		if (span == 1 && voids)
			return new DataRep(1, CatVoid, IlAsm.ObjType());
		if (span == 1)
			return new DataRep(1, CatRecord, typeof(Data));
		if (nullary == span)
			return span == 2 ? new DataRep(2, CatBool, typeof(bool)) : new DataRep(span, CatEnum, typeof(Data));
		if (span == 2 && nullary == 1)
			return new DataRep(2, CatData, IlAsm.ObjType());
		if (objects)
			return new DataRep(span, CatObject, IlAsm.ObjType());
		return new DataRep(span, CatTagged, typeof(Data));
	}

	public static Constructor NewConstructor(IlAsm bcasm, DataRep rep, void** c) {
		switch (rep.m_category) {
		case CatVoidp:
			return new VoidConstructor(bcasm, c);
		case CatObject:
			return new BoxConstructor(bcasm, c);
		case CatBool:
			return new BoolConstructor(bcasm, c);
		case CatVoid:
			return new NullConstructor(bcasm, c);
		case CatData:
			if (IlAsm.Arity(c) == 0)
				return new NullConstructor(bcasm, c);
			break;
		}
		return new DataConstructor(bcasm, c);
	}
}

/// <summary>
/// A constructor represented by null: nullary, or with void fields only (their arguments push nothing).
/// </summary>
unsafe class NullConstructor : Constructor {
	private Type[] m_fields;
	public NullConstructor(IlAsm il, void** c) : base(il) { m_fields = IlAsm.GetConParameters(c); }
	public override void LdVal(IlEmit emit) { emit.emit_instr(OpCodes.Ldnull); }
	public override int Arity() { return m_fields.Length; }
	public override Type ReturnType() { return IlAsm.ObjType(); }
	public override Type[] MplParameterTypes() { return m_fields; }
}

/// <summary>
/// A constructor of a two-valued type, represented by its tag as a bool.
/// </summary>
unsafe class BoolConstructor : Constructor {
	private int m_tag;
	public BoolConstructor(IlAsm il, void** c) : base(il) { m_tag = IlAsm.GetTag(c); }
	public override void LdVal(IlEmit emit) { emit.emit_word(m_tag); }
	public override int Arity() { return 0; }
	public override Type ReturnType() { return typeof(bool); }
	public override Type[] MplParameterTypes() { return new Type[0]; }
}

/// <summary>
/// A constructor building the runtime's data object: its tag and its fields boxed in an array,
/// filled argument by argument.
/// </summary>
unsafe class DataConstructor : Constructor {
	private int m_tag;
	private Type[] m_fields;
	public DataConstructor(IlAsm il, void** c) : base(il) {
		m_tag = IlAsm.GetTag(c);
		m_fields = IlAsm.GetConParameters(c);
	}
	public override int Arity() { return m_fields.Length; }
	public override Type ReturnType() { return typeof(Data); }
	public override Type[] MplParameterTypes() { return m_fields; }

	/// <summary>
	/// A nullary constructor is a value; one with fields is a function.
	/// </summary>
	public override void LdVal(IlEmit emit) {
		if (Arity() != 0) {
			base.LdVal(emit);
			return;
		}
		emit.emit_word(m_tag);
		emit.emit_instr(OpCodes.Ldnull);
		emit.emit_instr(OpCodes.Newobj, typeof(Data).GetConstructor(new Type[] { typeof(int), typeof(object[]) }));
	}
	public override void LdFuncArg(IlEmit emit, Type return_type, Type[] parameters) {
		if (Arity() != parameters.Length) {
			base.LdFuncArg(emit, return_type, parameters);
			return;
		}
		emit.emit_word(m_tag);
		emit.emit_word(Arity());
		emit.emit_instr(OpCodes.Newarr, typeof(object));
	}
	public override void BegArg(IlEmit emit, int i, int nargs) {
		if (Arity() != nargs) {
			base.BegArg(emit, i, nargs);
			return;
		}
		emit.emit_instr(OpCodes.Dup);
		emit.emit_word(i);
	}
	public override void EndArg(IlEmit emit, int i, Type ty, int nargs) {
		if (Arity() != nargs) {
			base.EndArg(emit, i, ty, nargs);
			return;
		}
		// A void argument pushes nothing, so its field holds null.
		if (ty == IlAsm.VoidType())
			emit.emit_instr(OpCodes.Ldnull);
		else if (ty.IsValueType)
			emit.emit_instr(OpCodes.Box, ty);
		emit.emit_instr(OpCodes.Stelem_Ref);
	}
	public override void CallFunc(IlEmit emit, int nargs, bool tail, Tag* einfo, Type return_type, Type[] parameters) {
		if (Arity() == 0)
			LdVal(emit);
		else
			emit.emit_instr(OpCodes.Newobj, typeof(Data).GetConstructor(new Type[] { typeof(int), typeof(object[]) }));
	}

	/// <summary>
	/// The scrutinee on the stack is consumed: its field array goes into a local, and each bound
	/// variable reads its element.
	/// </summary>
	public override MetaObj[] Deconstruct(MetaObj loc, Vector vs) {
		IlEmit emit = (IlEmit)loc;
		emit.emit_instr(OpCodes.Castclass, typeof(Data));
		emit.Ldfld(typeof(Data).GetField("Fields"));
		MetaObj rec = MetaObj.NewMetaObj("fields", emit.DefineLocal(typeof(object[])));
		rec.StVal(emit);
		int n = (int)Module1.VectorSize(&vs);
		MetaObj[] env = new MetaObj[n];
		for (int i = 0; i < n; i++) {
			void* v = (void*)(uint)((int*)vs.m_begin)[i];
			env[i] = new ElementVar(v, rec, i, IlAsm.GetValueType(v));
		}
		return env;
	}
}
}
