/*
 * A base closure for generated code: most of its definition hooks raise "not implemented" and are
 * meant to be overridden. It keeps a queue of callables whose function or delegate values still
 * need initialization code. DfvImplementation defines a named variable for such a value and queues
 * the callable. EmitInitializations later drains the queue through EmitFunctionInitialization.
 * FilterVoid builds parameter-type arrays that prepend the static and dynamic closure types and
 * drop void entries.
 */
namespace gen {
using System.Collections;
using System.Reflection.Emit;
using Mpl.Run;
#pragma warning disable 209
#pragma warning disable 219
#pragma warning disable 414

internal class Closure: MetaObj {
#pragma warning disable 169
    private gen.IlAsm  m_ilasm;
    /// <summary>
    /// Created on first use by QueueInitialization; null means nothing has been queued.
    /// </summary>
    private System.Collections.Queue  m_queue;
#pragma warning restore 169
    public Closure(gen.IlAsm ilasm) { m_ilasm = ilasm; }

    public virtual unsafe MetaObj DefineVariable(void* f)
    { gen.IlAsm.Raise("not implemented"); return null;} // needed by translator also given names

public virtual MetaObj DefineVariable(string a, System.Type c)
    { gen.IlAsm.Raise("not implemented"); return null;}
      // does what it says inc parordinary & dynamic defuns

public virtual unsafe MetaObj DefineDynamicVariable(void* f, int ord)
    { return DefineVariable(f); }

public virtual unsafe IlEmit DefineFunction(void* f)
    { gen.IlAsm.Raise("not implemented"); return null;}

// Used in ecase moved from Callable to Closure for extern var fcn & pmatch

public gen.MethodFunction DefineMethodFunction(string nm, System.Type ty, System.Type[] tys)
     {return NewMethodFunction(nm, this, ty, tys);}

public unsafe gen.MethodFunction DefineMethodFunction(void* f)
      {return NewMethodFunction(f, this);}

public virtual gen.MethodFunction NewMethodFunction(string a,
                                         gen.Closure c,
                                         System.Type d,
                                         System.Type[] e)
       {gen.IlAsm.Raise("not implemented"); return null;}

public virtual unsafe gen.MethodFunction NewMethodFunction(void* f,
                                            gen.Closure c)
      { gen.IlAsm.Raise("not implemented"); return null;}

public IlAsm IlAssembler() { return m_ilasm; }

public virtual bool HasInstance() { return false; }

public override bool ModuleScope() { return true; }

public virtual bool Static() { return !HasInstance(); }

// ## Not specialized or complete for user closures

public virtual System.Type GetInstanceType() { return typeof(void); }  // Absent

public virtual int ClosureArgs() { return 0; }

public virtual System.Type DynClosureType() { return null; }

public virtual System.Type StaClosureType() { return null; }

/// <summary>
/// Returns a fresh empty array.
/// </summary>
public virtual MetaObj[] Exports() { return new MetaObj[0];} // ok for module closures.

public virtual gen.IlGenMethod CreateMethod(string nm,
                                 System.Type rtype,
                                 System.Type[] actuals)
{ gen.IlAsm.Raise("not implemented"); return null;}

public virtual MetaObj DefineConstant(double re, double im)
    { gen.IlAsm.Raise("not implemented"); return null;}

public virtual ModuleBuilder Builder()
    { gen.IlAsm.Raise("not implemented"); return null;}

public virtual IlEmit Update() { gen.IlAsm.Raise("not implemented"); return null;}

public virtual System.Delegate UpdateDelegate() { gen.IlAsm.Raise("not implemented"); return null;}

/// <summary>
/// Returning null makes Callable.LdFunction and LdDelegate fall back to emitting the value inline.
/// </summary>
public virtual MetaObj DefineFunctionValue(Callable func, int ty) { return null; } // For native code

public virtual void EmitFunctionInitialization(Callable func) {gen.IlAsm.Raise("not implemented");}

// Method for converting parameter types
public System.Type[] MethodParameterTypes(System.Type[] p)
    {return gen.Closure.FilterVoid(this.StaClosureType(), this.DynClosureType(), p);
    }
// Method for converting parameter types
public System.Type[] DelegateParameterTypes(System.Type[] p)
    {return gen.Closure.FilterVoid(null, this.DynClosureType(), p);
    }

/// <summary>
/// ty 1 selects the function-object type, and any other value selects the delegate type; the
/// variable gets a fresh name derived from the callable's name.
/// </summary>
protected MetaObj DfvImplementation(Callable func, int ty)
     {System.Type clty;
       string nmnm = gen.IlAsm.NewName(func.Name());
       if (ty == 1) clty = gen.IlAsm.FcnType();
       else clty = gen.IlAsm.DelegateType();
          MetaObj rslt = DefineVariable(nmnm, clty);
         QueueInitialization(func);
         return rslt;
      }

protected void EmitInitializations()
    {
        // The loop re-reads Count after each initialization, so callables queued while another is
        // being initialized are drained too.
        if (this.m_queue != null && this.m_queue.Count > 0)
        {
            do  { /* Initialization of delegates for native code */
                Callable func =
                  (Callable)this.m_queue.Dequeue();
                this.EmitFunctionInitialization(func);
            }
            while (this.m_queue.Count > 0);
        }
    }

// Alternative converter for inefficient protocols

protected static System.Type[] FilterVoid(System.Type sta,
                            System.Type clo,
                            System.Type[] p)
     {
         System.Type[] r;
         int vc = 0;
         int j = 0;
         int plen = p.Length;
         // nsc and nclo count the one or two leading closure slots. For example, sta null, clo T
         // and p [int, void, double] give vc 1 and nexc 1, so the result is [T, int, double].
         int nsc = ((sta == null)?0:1);
         int nclo = ((clo == null)?0:1);
         int nexc = nsc + nclo;
         while (j < plen)
             {if (p[j] == gen.IlAsm.VoidType()) vc++;
              j = (j + 1);
             };
         // With no closure types and no void entries, the input array itself is returned, not a
         // copy.
         if (vc + nexc == 0) return p;
         int k = 0;
         r = new System.Type[nexc + plen - vc];
         if (sta != null) {r[0] = sta; k = 1;};
         if (clo != null) {r[k] = clo; k++; };
         // With no voids, p is copied in one step after the closure slots.
         if (vc == 0)
             {p.CopyTo(r, nexc);
              return r;
             };
         int i = 0;
         while (i < plen)
             { if (p[i] != gen.IlAsm.VoidType())
                   {r[k] = p[i]; k++;};
               i = (i + 1);};
         return r;
     }

/// <summary>
/// A callable that already has a function or delegate value is not queued.
/// </summary>
private void QueueInitialization(gen.Callable func)
    {     if (m_queue == null)
              m_queue = new System.Collections.Queue();
          if (func.Function() == null && func.Delegate() == null)
              this.m_queue.Enqueue(func);
    }
};

}
