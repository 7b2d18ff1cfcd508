/*
 * Builds data types from field lists through the Ty helper, constructs values with them and
 * assembles case expressions, checking which alternative is taken. The Case helper turns short
 * alternative codes into BeginAlt or BeginDefault calls. Each branch then yields either a bound
 * variable or its own code, so a test reads the branch taken straight off the result. Tests cover
 * binding of constructor fields and one data type per category as numbered by DataTypes.Rep. They
 * also cover object and data categories in both assembler modes, int and double literal
 * alternatives, and the RuntimeError raised when no alternative matches.
 */
using System;
using System.Globalization;
using gen;
using Mpl.Run;
using Xunit;

/// <summary>Data constructors and pattern matching.</summary>
public unsafe class CaseTests {
    static readonly Term intT = Nodes.Type("System.Int32"), strT = Nodes.Type("System.String"), numT = Nodes.Type("Mpl.Run.NumVal");
    // Types named by their representation: the kind of a Nodes.Data term would be its constructor count.
    static readonly Term voidT = Nodes.Type("System.Void"), dataT = Nodes.Type("Mpl.Run.Data"), objT = Nodes.Type("System.Object");

    /// <summary>
    /// Builds one constructor's field list; F() is a nullary constructor.
    /// </summary>
    static Term[] F(params Term[] f) { return f; }

    /// <summary>
    /// Pushing a Nodes.Type term of arbitrary text yields that text as a string, which is how
    /// fields and branches carry recognisable values.
    /// </summary>
    static Program S(string s) { return p => Module1.Push(p, Nodes.Type(s)); }

    /// <summary>A data type whose constructor k (tag k) has the fields f[k].</summary>
    unsafe class Ty {
        public void*** dt;
        public Term[][] f;
        /// <summary>
        /// Constructor i takes its tag from its position, so tag k has the fields f[k]; the data
        /// type is built from all constructors at once.
        /// </summary>
        public Ty(params Term[][] f) {
            this.f = f;
            IntPtr[] c = new IntPtr[f.Length];
            for (int i = 0; i < c.Length; i++)
                c[i] = (IntPtr)Nodes.Con(i, f[i]);
            dt = Nodes.DataType(c);
        }
        public void** C(int k) { return Nodes.DataCon(dt, k); }

        /// <summary>Constructor k: applied to its fields, or pushed when nullary.</summary>
        public void New(AsmProxy* p, int k, params Program[] args) {
            // GetDataRep runs before the constructor is used, also when New is nested inside
            // another New's argument.
            Module1.GetDataRep(p, dt);
            if (args.Length == 0) {
                Module1.Push(p, C(k));
                return;
            }
            // The function type is constructor k's field types followed by System.Object as the
            // result. args are expected to supply exactly one value per field of constructor k.
            Term[] fn = new Term[args.Length + 1];
            f[k].CopyTo(fn, 0);
            fn[args.Length] = objT;
            // Each argument is bracketed by BeginArg and EndArg with its field's type, and
            // PopContext then closes the application.
            Module1.BeginApp(p, C(k), Nodes.Fn(fn), args.Length, false, null);
            for (int i = 0; i < args.Length; i++) {
                Module1.BeginArg(p, f[k][i]);
                args[i](p);
                Module1.EndArg(p, f[k][i]);
            }
            Module1.PopContext(p);
        }
    }

    /// <summary>
    /// case scrutinee of alts. An alternative is "cK" (constructor K, nothing bound), "bK" (its fields
    /// bound, yields the first), "eK" (none of its fields bound), "lK" (its value bound by a let and
    /// yielded), "iN"/"fX" (int/double literal) or "d" (default); those that bind nothing yield their own text.
    /// </summary>
    static object Case(Ty t, Program scrut, params string[] alts) { return Case(true, t, scrut, alts); }

    static object Case(bool lightweight, Ty t, Program scrut, params string[] alts) {
        return Nodes.Run(lightweight, p => {
            Module1.GetDataRep(p, t.dt);
            scrut(p);
            // BeginCase is given the alternative count up front. Each alternative then opens,
            // pushes its result and is closed by EndAlt, and EndCase follows the last one.
            Module1.BeginCase(p, t.dt, alts.Length);
            foreach (string a in alts) {
                void* v = null;
                // For "d", n is empty and never parsed.
                string n = a.Substring(1);
                if (a == "d")
                    Module1.BeginDefault(p);
                else if (a[0] == 'i')
                    Module1.BeginAlt(p, int.Parse(n));
                else if (a[0] == 'f')
                    Module1.BeginAlt(p, double.Parse(n, CultureInfo.InvariantCulture));
                else {
                    int k = int.Parse(n);
                    if (a[0] == 'b' || a[0] == 'e') {
                        // "b" makes one variable per field (x0, x1 and so on), while "e" passes an
                        // empty vector, binding none. v takes the first variable, or null if there
                        // is none, so a nullary "bK" yields its own text.
                        IntPtr[] vs = new IntPtr[a[0] == 'b' ? t.f[k].Length : 0];
                        for (int i = 0; i < vs.Length; i++)
                            vs[i] = (IntPtr)Nodes.Var("x" + i, t.f[k][i]);
                        v = vs.Length > 0 ? (void*)vs[0] : null;
                        Module1.BeginAlt(p, t.C(k), Nodes.Vec(vs));
                    } else
                        Module1.BeginAlt(p, t.C(k));
                    // The let binds x typed as field 0, so for a one-field constructor the yielded
                    // value is that field: l0 on a string field gives "x" in the test below.
                    if (a[0] == 'l')
                        Module1.BeginLet(p, v = Nodes.Var("x", t.f[k][0]));
                }
                // Alternatives that bound something yield it; the rest push their own text, so the
                // result names the branch taken.
                if (v != null)
                    Module1.Push(p, v);
                else
                    S(a)(p);
                // EndLet closes before EndAlt, the reverse of the opening order.
                if (a[0] == 'l')
                    Module1.EndLet(p);
                Module1.EndAlt(p);
            }
            Module1.EndCase(p);
        });
    }

    [Fact]
    public void CaseBindsTheFieldsOfTheMatchingConstructor() {
        // ToString(case Rect(7, 3) of Circle r -> r | Rect w h -> w - h | Dot -> 0)
        var shape = new Ty(F(intT), F(intT, intT), F());
        // Rect is tag 1 with w = 7 and h = 3. Primitive 1 is isub, so the branch yields 4, and
        // Convert.ToString gives "4".
        void* r = Nodes.Var("r", intT), w = Nodes.Var("w", intT), h = Nodes.Var("h", intT);
        object s = Nodes.Run(true, p => {
            Module1.GetDataRep(p, shape.dt);
            Module1.BeginApp(p, Nodes.Type("System.Convert.ToString(System.Int32)"), Nodes.Fn(intT, strT), 1, false, null);
            Module1.BeginArg(p, intT);
            shape.New(p, 1, q => Module1.Push(q, 7), q => Module1.Push(q, 3));
            Module1.BeginCase(p, shape.dt, 3);
            Module1.BeginAlt(p, shape.C(0), Nodes.Vec((IntPtr)r));
            Module1.Push(p, r);
            Module1.EndAlt(p);
            Module1.BeginAlt(p, shape.C(1), Nodes.Vec((IntPtr)w, (IntPtr)h));
            Module1.BeginApp(p, 1, Nodes.Fn(intT, intT, intT), 2, false, null);
            Module1.Push(p, w);
            Module1.Push(p, h);
            Module1.PopContext(p);
            Module1.EndAlt(p);
            Module1.BeginAlt(p, shape.C(2));
            Module1.Push(p, 0);
            Module1.EndAlt(p);
            Module1.EndCase(p);
            Module1.EndArg(p, intT);
            Module1.PopContext(p);
        });
        Assert.Equal("4", s);
    }

    [Fact]
    public void EachCategoryDispatchesToItsAlternativesAndDefault() {
        // One type per category, from a single nullary constructor to an opaque type with none;
        // each block below checks dispatch for one of them.
        var voidp = new Ty(F());
        var unit = new Ty(F(voidT));
        var record = new Ty(F(strT, strT));
        var boolean = new Ty(F(), F());
        var e = new Ty(F(), F(), F());
        var list = new Ty(F(), F(strT));
        var obj = new Ty(F(strT), F(numT), F(dataT));
        var tagged = new Ty(F(strT), F(strT, strT), F());
        var opaque = new Ty();
        Assert.Equal("c0", Case(voidp, p => voidp.New(p, 0), "c0"));
        Assert.Equal("d", Case(voidp, p => voidp.New(p, 0), "d"));
        Assert.Equal("c0", Case(unit, p => unit.New(p, 0, q => voidp.New(q, 0)), "c0"));
        Assert.Equal("x", Case(record, p => record.New(p, 0, S("x"), S("y")), "b0"));
        // opaque has no constructors, so any value, here a string, can only reach the default.
        Assert.Equal("d", Case(opaque, S("x"), "d"));

        Program yes = p => boolean.New(p, 1), no = p => boolean.New(p, 0);
        // Alternatives may come in any order: tag 1 picks c1 wherever it is listed.
        Assert.Equal("c1", Case(boolean, yes, "c0", "c1"));
        Assert.Equal("c0", Case(boolean, no, "c1", "c0"));
        Assert.Equal("d", Case(boolean, no, "c1", "d"));

        Assert.Equal("c0", Case(e, p => e.New(p, 0), "c0", "c2", "d"));
        Assert.Equal("c2", Case(e, p => e.New(p, 2), "c0", "c2", "d"));
        // Tag 1 has no alternative here, so the default is taken.
        Assert.Equal("d", Case(e, p => e.New(p, 1), "c0", "c2", "d"));

        Program nil = p => list.New(p, 0), cons = p => list.New(p, 1, S("x"));
        // cons binds its one string field and yields "x", in either alternative order.
        Assert.Equal("x", Case(list, cons, "b1", "c0"));
        Assert.Equal("c0", Case(list, nil, "b1", "c0"));
        Assert.Equal("x", Case(list, cons, "c0", "b1"));
        Assert.Equal("d", Case(list, nil, "b1", "d"));

        Program num = p => obj.New(p, 1, q => Module1.Push(q, 1.0, 2.0));
        // obj's constructors hold fields of different .NET types, and each l alternative yields
        // the matched value: a string, a NumVal, a Data.
        Assert.Equal("x", Case(obj, p => obj.New(p, 0, S("x")), "l0", "l1", "l2"));
        Assert.Equal(new NumVal(1, 2), Case(obj, num, "l0", "l1", "l2"));
        Assert.IsType<Data>(Case(obj, p => obj.New(p, 2, q => e.New(q, 1)), "l0", "l1", "l2"));
        // With no l1 alternative the NumVal goes to the default.
        Assert.Equal("d", Case(obj, num, "l0", "l2", "d"));

        Program dot = p => tagged.New(p, 2), two = p => tagged.New(p, 1, S("x"), S("y"));
        Assert.Equal("x", Case(tagged, two, "b1", "b0", "c2"));
        Assert.Equal("c2", Case(tagged, dot, "b1", "b0", "c2"));
        Assert.Equal("x", Case(tagged, two, "c2", "b1", "d"));
        Assert.Equal("d", Case(tagged, dot, "b0", "d"));

        // DataTypes.Rep must number the categories 1 to 9 in this order, from unit as 1 to voidp
        // as 9.
        Ty[] all = { unit, boolean, e, opaque, list, record, obj, tagged, voidp };
        for (int i = 0; i < all.Length; i++)
            Assert.Equal(i + 1, DataTypes.Rep(all[i].dt, Nodes.Info).m_category);
    }

    [Fact]
    public void ObjectAndDataCategoriesInBothModes() {
        var obj = new Ty(F(numT), F(strT));
        // System.String is an IComparable, so the value alone fits either field type; the test
        // expects "s" still to reach b1 and not e0.
        var related = new Ty(F(Nodes.Type("System.IComparable")), F(strT));
        var list = new Ty(F(), F(voidT));
        foreach (bool m in new[] { true, false }) {
            // Each check runs in lightweight and then in type mode. b0 binds 1+2i and yields it,
            // while e1 binds nothing and yields its text.
            Assert.Equal(new NumVal(1, 2), Case(m, obj, p => obj.New(p, 0, q => Module1.Push(q, 1.0, 2.0)), "e1", "b0"));
            Assert.Equal("e1", Case(m, obj, p => obj.New(p, 1, S("s")), "e1", "b0"));
            Assert.Equal("s", Case(m, related, p => related.New(p, 1, S("s")), "e0", "b1"));
            // list's tag 1 holds a void-field value made from another type's nullary constructor,
            // and e1 must match it.
            Assert.Equal("e1", Case(m, list, p => list.New(p, 1, q => new Ty(F()).New(q, 0)), "c0", "e1"));
        }
    }

    [Fact]
    public void LiteralAlternativesAndNaN() {
        // A type with no constructors serves as the case type for literal alternatives.
        var num = new Ty();
        Assert.Equal("i0", Case(num, p => Module1.Push(p, 0), "i0", "i7", "d"));
        Assert.Equal("i7", Case(num, p => Module1.Push(p, 7), "i0", "i7", "d"));
        Assert.Equal("d", Case(num, p => Module1.Push(p, 3), "i0", "i7", "d"));
        Assert.Equal("f2.5", Case(num, p => Module1.Push(p, 2.5), "f1.5", "f2.5", "d"));
        // "fNaN" parses to double.NaN. A NaN scrutinee matches no literal, not even NaN, so the
        // default is taken.
        Assert.Equal("d", Case(num, p => Module1.Push(p, double.NaN), "f1.5", "fNaN", "d"));
    }

    [Fact]
    public void MissingAlternativeRaisesAtRunTime() {
        var boolean = new Ty(F(), F());
        var tagged = new Ty(F(strT), F(strT, strT), F());
        // Each case has no default and lacks an alternative for its value: tag 1 with only c0, tag
        // 2 with only b0 and b1, and 3 with only 0 and 7.
        Action[] cases = {
            () => Case(boolean, p => boolean.New(p, 1), "c0"),
            () => Case(tagged, p => tagged.New(p, 2), "b0", "b1"),
            () => Case(new Ty(), p => Module1.Push(p, 3), "i0", "i7"),
        };
        foreach (Action c in cases)
            Assert.Equal("pattern match exception", Assert.Throws<RuntimeError>(c).Message);
        // A later match with a covering alternative still succeeds after the throws.
        Assert.Equal("c0", Case(boolean, q => boolean.New(q, 0), "c0"));
    }
}
