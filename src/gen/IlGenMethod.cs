// Method COntext for code being generated (ilgen or ildg)

using System.Reflection;
using System.Reflection.Emit;

namespace gen {

/// <summary>
/// Pairs a method being built, either dynamic or builder-backed, with the ILGenerator taken from it
/// once at construction, so callers fetch both together.
/// </summary>
internal class IlGenMethod {

    private MethodInfo      m_method;
    private ILGenerator     m_il;

    public IlGenMethod(DynamicMethod dm) { m_method = dm; m_il = dm.GetILGenerator(); }

    public IlGenMethod(MethodBuilder mb) { m_method = mb; m_il = mb.GetILGenerator(); }

    public  MethodInfo Method() { return m_method; }

    public  ILGenerator IlGen() { return m_il; }
}
};
