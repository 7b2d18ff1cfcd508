/*
 * Maps qualified names to ResolvedForeignId objects using a static cache keyed by id string.
 * Instances add themselves with CacheId, and ClearCache resets the cache. ResolveForeignId returns
 * a cached entry when there is one, and otherwise calls LookupImportedNameByReflection.
 */
using System;
namespace gen {
	abstract partial class ResolvedForeignId
	{
		protected string m_id;
		
		public static void ClearCache()
		{
			// Both tables are replaced with new ones, so every id cached earlier is forgotten.
			m_fv_cache = new System.Collections.Hashtable();
			s_loaded = new System.Collections.Hashtable(100);
		}
		
		public abstract gen.MetaObj CreateMetaObj(gen.IlAsm bcasm);
		
		protected ResolvedForeignId(string id)
		{
			m_id = id;
		}
		
		protected void CacheId()
		{
			// Caching the same id again overwrites the earlier entry.
			m_fv_cache[m_id] = this;
		}
		
		private static gen.ResolvedForeignId FetchId(string id)
		{
			return (gen.ResolvedForeignId)m_fv_cache[id];
		}
		
		public static gen.ResolvedForeignId ResolveForeignId(string QualifiedName)
		{
			gen.ResolvedForeignId ret = (gen.ResolvedForeignId)m_fv_cache[QualifiedName];
			if (ret != null)
				return ret;
			else
				return LookupImportedNameByReflection(QualifiedName);
		}
		
		private static int GobbleWhite(int idx, string s)
		{
			// Returns idx unchanged unless it points at whitespace, else the next non-whitespace
			// index; "a  b" from 1 gives 3.
			if (char.IsWhiteSpace(s, idx))
			{
				do
				{
					idx = idx + 1;
				}while (char.IsWhiteSpace(s, idx));
			}
			return idx;
		}
		
		private static System.Type ArrayTypeFromElementType(System.Type element)
		{
			if (element == null)
				return null;
			else
				return System.Array.CreateInstance(element, 0).GetType();
		}
		
		static System.Collections.Hashtable m_fv_cache = new System.Collections.Hashtable();
		static System.Collections.Hashtable s_loaded = new System.Collections.Hashtable(100);
	}
}
