// The front end's side, played by the example and the tests: the caller's nodes in native memory
// below 4 GB (Module1.@new), the AstInfo callback table that IlAsm asks about them, and a runner
// that compiles a program through the Module1 forwarders in either mode and runs the result.
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using gen;

unsafe delegate void Program(AsmProxy* asm);

unsafe static class Nodes {
    // A variable: name, type term, exported flag. A term: kind, text, part count, parts.
    // A constructor: tag, arity, field terms. A data type (a term too): kind, constructor count, constructors.
    public static readonly AstInfo* Info = NewInfo();

    static AstInfo* NewInfo() {
        AstInfo* info = (AstInfo*)Marshal.AllocHGlobal(sizeof(AstInfo));
        info->VarName = (delegate*<void*, sbyte*>)&VarName;
        info->VarType = (delegate*<void*, Term>)&VarType;
        info->VarExported = (delegate*<void*, bool>)&VarExported;
        info->ConTag = (delegate*<void**, int>)&ConTag;
        info->ConArity = (delegate*<void**, int>)&ConArity;
        info->ConField = (delegate*<void**, int, Term>)&ConField;
        info->DataSize = (delegate*<void***, int>)&DataSize;
        info->DataCon = (delegate*<void***, int, void**>)&DataCon;
        info->TermKind = (delegate*<Term, int>)&TermKind;
        info->TermSize = (delegate*<Term, int>)&TermSize;
        info->TermPart = (delegate*<Term, int, Term>)&TermPart;
        info->TermText = (delegate*<Term, sbyte*>)&TermText;
        return info;
    }

    static int* Words(params int[] w) {
        int* p = (int*)Module1.@new((uint)(w.Length * 4 + 4));
        for (int i = 0; i < w.Length; i++)
            p[i] = w[i];
        return p;
    }

    static int Ptr(void* p) { return (int)(long)p; }
    static int* At(int w) { return (int*)(uint)w; }

    public static sbyte* Str(string s) {
        sbyte* p = (sbyte*)Module1.@new((uint)s.Length + 1);
        for (int i = 0; i < s.Length; i++)
            p[i] = (sbyte)s[i];
        return p;
    }

    static int* Array(Term[] items) {
        int[] w = new int[items.Length];
        for (int i = 0; i < w.Length; i++)
            w[i] = Ptr(items[i].m_node);
        return Words(w);
    }

    static Term Term(int kind, string text, Term[] parts) {
        Term t;
        t.m_node = Words(kind, text == null ? 0 : Ptr(Str(text)), parts.Length, Ptr(Array(parts)));
        return t;
    }

    /// <summary>A CLR type (or foreign name) by its full name.</summary>
    public static Term Type(string name) { return Term(IlAsm.TermName, name, new Term[0]); }

    /// <summary>A function type: the parameter types, then the result type.</summary>
    public static Term Fn(params Term[] parts) { return Term(IlAsm.TermFunction, null, parts); }

    public static Term Data(void*** dp) { Term t; t.m_node = dp; return t; }

    public static void* Var(string name, Term type, bool exported = false) { return Words(Ptr(Str(name)), Ptr(type.m_node), exported ? 1 : 0); }

    public static void** Con(int tag, params Term[] fields) { return (void**)Words(tag, fields.Length, Ptr(Array(fields))); }

    public static void*** DataType(params IntPtr[] cons) {
        int[] w = new int[cons.Length];
        for (int i = 0; i < w.Length; i++)
            w[i] = (int)(long)cons[i];
        return (void***)Words(IlAsm.TermData, cons.Length, Ptr(Words(w)));
    }

    /// <summary>A vector of 4-byte elements, as Module1.VectorSize reads it.</summary>
    public static Vector Vec(params IntPtr[] items) {
        int[] w = new int[items.Length];
        for (int i = 0; i < w.Length; i++)
            w[i] = (int)(long)items[i];
        int* p = Words(w);
        Vector v;
        v.m_begin = Ptr(p);
        v.m_end = Ptr(p + w.Length);
        return v;
    }

    public static Hex.Tag* Tag(int id) { return (Hex.Tag*)Words(id); }

    static sbyte* VarName(void* v) { return (sbyte*)At(((int*)v)[0]); }
    static Term VarType(void* v) { Term t; t.m_node = At(((int*)v)[1]); return t; }
    static bool VarExported(void* v) { return ((int*)v)[2] != 0; }
    static int ConTag(void** c) { return ((int*)c)[0]; }
    static int ConArity(void** c) { return ((int*)c)[1]; }
    static Term ConField(void** c, int i) { Term t; t.m_node = At(At(((int*)c)[2])[i]); return t; }
    static int DataSize(void*** d) { return ((int*)d)[1]; }
    public static void** DataCon(void*** d, int i) { return (void**)At(At(((int*)d)[2])[i]); }
    static int TermKind(Term t) { return ((int*)t.m_node)[0]; }
    static sbyte* TermText(Term t) { return (sbyte*)At(((int*)t.m_node)[1]); }
    static int TermSize(Term t) { return ((int*)t.m_node)[2]; }
    static Term TermPart(Term t, int i) { Term p; p.m_node = At(At(((int*)t.m_node)[3])[i]); return p; }

    /// <summary>
    /// Compiles the program into a module, in lightweight mode (DynamicMethods, the result through
    /// the root slot) or in type mode (a TypeBuilder handed in through a GC handle), runs its update
    /// code and returns what it returned.
    /// </summary>
    public static object Run(bool lightweight, Program program, bool region = false) {
        if (lightweight) {
            RootSlot* root = (RootSlot*)Module1.@new(4);
            Asm* asm = Module1.CreateAsm(root, Info, true, region);
            program((AsmProxy*)asm);
            Module1.Return((AsmProxy*)asm);
            Module1.Finish((AsmProxy*)asm);
            Module1.DestroyAsm(asm);
            Func<object> update = (Func<object>)((GCHandle)Module1.HandleFromRoot((g.RootSlot*)root)).Target;
            Module1.FreeRootHandle(root);
            Module1.delete(root);
            return update();
        }
        AssemblyBuilder ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("module"), AssemblyBuilderAccess.Run);
        TypeBuilder tb = ab.DefineDynamicModule("module").DefineType("Module", TypeAttributes.Public);
        GCHandle h = GCHandle.Alloc(tb);
        Asm* tasm = Module1.CreateAsm((void*)GCHandle.ToIntPtr(h), Info, false, region);
        h.Free();
        program((AsmProxy*)tasm);
        Module1.Return((AsmProxy*)tasm);
        Module1.Finish((AsmProxy*)tasm);
        Module1.DestroyAsm(tasm);
        try {
            return tb.CreateType().GetMethod("Update").Invoke(null, null);
        } catch (TargetInvocationException e) {
            throw e.InnerException;
        }
    }
}
