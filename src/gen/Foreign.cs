using System;
using System.Reflection;

namespace gen {
	abstract partial class ResolvedForeignId
	{
		/// <summary>
		/// Resolves "Namespace.Type.Member" by reflection: a public static field, or a method (an
		/// instance method takes its receiver first). A type name alone is its constructor. A
		/// signature in parentheses, "(System.Int32, System.String[])", chooses among overloads.
		/// Returns null for an unknown name, also when its signature names an unknown type.
		/// </summary>
		private static gen.ResolvedForeignId LookupImportedNameByReflection(string QualifiedName)
		{
			string name = QualifiedName;
			System.Type[] sig = null;
			int paren = name.IndexOf('(');
			if (paren >= 0)
			{
				sig = ParseSignature(name, paren + 1);
				if (System.Array.IndexOf(sig, null) >= 0)
					return null;
				name = name.Substring(0, paren).Trim();
			}
			System.Type type = FindType(name);
			if (type != null)
			{
				ConstructorInfo ci = sig != null ? type.GetConstructor(sig) : System.Array.Find(type.GetConstructors(), c => true);
				if (ci == null)
					return null;
				System.Type[] p = System.Array.ConvertAll(ci.GetParameters(), x => x.ParameterType);
				return new ForeignCtor(QualifiedName, p, ci);
			}
			int dot = name.LastIndexOf('.');
			type = dot > 0 ? FindType(name.Substring(0, dot)) : null;
			if (type == null)
				return null;
			string member = name.Substring(dot + 1);
			FieldInfo fi = type.GetField(member, BindingFlags.Public | BindingFlags.Static);
			if (fi != null)
				return new ForeignField(QualifiedName, fi);
			MethodInfo mi = sig != null ? type.GetMethod(member, sig) : System.Array.Find(type.GetMethods(), m => m.Name == member);
			if (mi == null)
				return null;
			return new ForeignMethod(QualifiedName, member, mi, mi.IsStatic ? IlMethod.FreeCall : IlMethod.InstanceCall);
		}

		/// <summary>
		/// Reads comma-separated type names up to the closing parenthesis; "[]" after a name makes
		/// it an array type.
		/// </summary>
		private static System.Type[] ParseSignature(string s, int idx)
		{
			System.Collections.ArrayList types = new System.Collections.ArrayList();
			idx = GobbleWhite(idx, s);
			while (s[idx] != ')')
			{
				int start = idx;
				while (s[idx] != ',' && s[idx] != ')' && s[idx] != '[' && !char.IsWhiteSpace(s, idx))
					idx++;
				System.Type t = FindType(s.Substring(start, idx - start));
				idx = GobbleWhite(idx, s);
				if (s[idx] == '[')
				{
					t = ArrayTypeFromElementType(t);
					idx = GobbleWhite(idx + 2, s);
				}
				types.Add(t);
				if (s[idx] == ',')
					idx = GobbleWhite(idx + 1, s);
			}
			return (System.Type[])types.ToArray(typeof(System.Type));
		}

		/// <summary>
		/// Looks the type up in the loaded assemblies; s_loaded keeps what was found.
		/// </summary>
		private static System.Type FindType(string name)
		{
			System.Type t = (System.Type)s_loaded[name];
			if (t != null)
				return t;
			foreach (Assembly a in System.AppDomain.CurrentDomain.GetAssemblies())
				if ((t = a.GetType(name)) != null)
				{
					s_loaded[name] = t;
					return t;
				}
			return null;
		}
	}
}
