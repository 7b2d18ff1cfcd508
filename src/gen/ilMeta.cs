/*
 * Provides the MetaObj variants for storage locations, which emit IL to load or store a value in a
 * static field, a top-level variable, an instance field of a record, or a property read through a
 * getter. A location built with a null field emits no code. Field and property locations load
 * their record first, and they have module scope exactly when their record does.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

using Hex;

using Mpl.Run;

namespace gen {
unsafe class StaticField : MetaObj {
	protected FieldInfo m_field;
	public StaticField(FieldInfo field) : base() { 
		m_field = field; 
	}
	public StaticField(string nm, FieldInfo field) : base(nm) { 
		m_field = field; 
	}
    public StaticField(void* v, FieldInfo field) : base(v) { m_field = field; }
	public override void LdVal(IlEmit emit) {
		if (m_field != null)
			emit.Ldsfld(m_field);
	}
	public override bool ModuleScope() { return true; }
}

unsafe partial class TopLevelVar : StaticField {
	/// <summary>
	/// Exported variables get a value assertion against the field type before the store.
	/// </summary>
	public override void StVal(IlEmit emit) {
		if (m_field != null) {
			if (m_var != null && IlAsm.Exported(m_var))
				emit.emit_value_assertion(m_field.FieldType);
			emit.Stsfld(m_field);
		}
	}
}

unsafe class FieldVar : MetaObj {
	private MetaObj m_record;
	private FieldInfo m_field;

	public FieldVar(void* v, MetaObj rec, FieldInfo field) : base(v) {
		m_record = rec;
		m_field = field;
	}

	public override bool ModuleScope() { return m_record.ModuleScope(); }
	public override void LdVal(IlEmit emit) {
		if (m_field != null) {
			m_record.LdVal(emit);
			emit.Ldfld(m_field);
		}
	}
	/// <summary>
	/// The value on the stack is parked in a local, since the record must be pushed below it.
	/// </summary>
	public override void StVal(IlEmit emit) {
		// The value is on top of the stack, but stfld needs the record beneath it, so the value
		// goes through a temporary local.
		if (m_field != null) {
			MetaObj val = MetaObj.NewMetaObj("val", emit.DefineLocal(m_field.FieldType));
			val.StVal(emit);
			m_record.LdVal(emit);
			val.LdVal(emit);
			emit.Stfld(m_field);
		}
	}
}

unsafe class PropertyVar : MetaObj {
	private MetaObj m_record;
	private Callable m_prop_get;
	private Type[] m_get_param;

	public PropertyVar(void* v, MetaObj rec, Callable prop) : base(v) {
		m_record = rec;
		m_prop_get = prop;
		// The getter is called as a one-argument function whose only parameter is the record's
		// representation type.
		Type[] mt = new Type [] { rec.RepresentationType() };
		m_get_param = (prop == null ? null : mt);
	}
	
	public override bool ModuleScope() { return m_record.ModuleScope(); }
	public override void LdVal(IlEmit emit) {
		m_record.LdVal(emit);
		Callable prop = m_prop_get;
		if (prop != null)
			m_prop_get.CallFunc(emit, 1, false, null, prop.ReturnType(), m_get_param);
	}
}
}
