using System;
using gen;
using Mpl.Run;
using Xunit;

unsafe delegate void Code(AsmProxy* p, void* f);

/// <summary>The region format: stack depth, tracing, the failing call's tag, exported values.</summary>
public unsafe class RegionTests {
	static readonly Term S = Nodes.Type("System.String"), I = Nodes.Type("System.Int32");
	static readonly void*** Bool = Nodes.DataType((IntPtr)Nodes.Con(0), (IntPtr)Nodes.Con(1));
	static readonly void* n = Nodes.Var("n", I);
	static Term ft;
	static readonly Term Concat = Nodes.Type("System.String.Concat(System.String, System.String)"), ToStr = Nodes.Type("System.Convert.ToString(System.Int32)");
	public static NumVal Undefined;

	static void Call(AsmProxy* p, Term f, Term ty, bool tail, int tag, params Action[] args) {
		Module1.BeginApp(p, f, ty, args.Length, tail, tag == 0 ? null : Nodes.Tag(tag));
		foreach (Action a in args) a();
		Module1.PopContext(p);
	}

	static void F(AsmProxy* p, void* f, int tag, Action arg, bool tail = false) {
		Module1.BeginApp(p, f, ft, 1, tail, tag == 0 ? null : Nodes.Tag(tag));
		arg();
		Module1.PopContext(p);
	}

	static void Str(AsmProxy* p, int tag, void* v) { Call(p, ToStr, Nodes.Fn(I, S), true, tag, () => Module1.Push(p, v)); }

	// fix f n = case n < 1 of true -> lo | false -> hi in top
	static object Run(bool lw, bool region, Term r, Code lo, Code hi, Code top) {
		void* f = Nodes.Var("f", ft = Nodes.Fn(I, r));
		return Nodes.Run(lw, p => {
			Module1.GetDataRep(p, Bool);
			Module1.BeginFix(p, false, Nodes.Vec((IntPtr)f), Nodes.Vec());
			Module1.DefineFunction(p, 0, Nodes.Vec((IntPtr)n), null);
			Module1.BeginFunction(p, Nodes.Vec((IntPtr)n), null);
			Call(p, Nodes.Type("Mpl.Run.Primitive.ILt"), Nodes.Fn(I, I, Nodes.Type("System.Boolean")), false, 0, () => Module1.Push(p, n), () => Module1.Push(p, 1));
			Module1.BeginCase(p, Bool, 2);
			Module1.BeginAlt(p, Nodes.DataCon(Bool, 1)); lo(p, f); Module1.Return(p); Module1.EndAlt(p);
			Module1.BeginAlt(p, Nodes.DataCon(Bool, 0)); hi(p, f); Module1.Return(p); Module1.EndAlt(p);
			Module1.EndCase(p);
			Module1.EndFunction(p);
			Module1.BeginFixBody(p);
			top(p, f);
			Module1.EndFixBody(p);
			Module1.EndFix(p);
		}, region);
	}

	// fix f n = if n < 1 then throw "boom" else ToString n in f 1 ^ f 0, the second call tagged t
	static RuntimeError Fail(bool lw, bool region, int t) {
		Rts.stack_depth = 10000;
		return Assert.Throws<RuntimeError>(() => Run(lw, region, S, (p, f) => Module1.Throw(p, Nodes.Str("boom")), (p, f) => Str(p, 9, n),
			(p, f) => Call(p, Concat, Nodes.Fn(S, S, S), false, 0,
				() => F(p, f, 5, () => Module1.Push(p, 1)), () => F(p, f, t, () => Module1.Push(p, 0)))));
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void FailingCallIsNamedByItsTag(bool lightweight) {
		RuntimeError e = Fail(lightweight, true, 6);
		Assert.Equal(6, e.Tag);
		Assert.Equal("boom", e.InnerException.Message);
		Assert.Equal(1, Rts.stack_depth);
	}

	[Fact]
	public void Branches() {
		// a call with no tag: the tag of the call before it is gone
		Assert.Equal(0, Fail(true, true, 0).Tag);
		// outside the region format: no tracing, no probe, no rethrow
		RuntimeError e = Fail(true, false, 6);
		Assert.Null(e.InnerException);
		Assert.Equal(10000, Rts.stack_depth);
		// a self tail call is a loop, not a deeper call
		Assert.Equal("0", Run(true, true, S, (p, f) => Str(p, 0, n), (p, f) => F(p, f, 0, () => Call(p, Nodes.Type("Mpl.Run.Primitive.ISub"), Nodes.Fn(I, I, I), false, 0, () => Module1.Push(p, n), () => Module1.Push(p, 1)), true),
			(p, f) => F(p, f, 0, () => Module1.Push(p, 10001))));
		// a continuation returns from the update code's protected region too
		void* k = Nodes.Var("k", Nodes.Fn(S, S)), s = Nodes.Var("s", S);
		Assert.Equal("a", Nodes.Run(true, p => {
			Module1.BeginFix(p, true, Nodes.Vec((IntPtr)k), Nodes.Vec());
			Module1.DefineFunction(p, 0, Nodes.Vec((IntPtr)s), null);
			Module1.BeginFunction(p, Nodes.Vec((IntPtr)s), null);
			Module1.Push(p, s); Module1.Return(p);
			Module1.EndFunction(p);
			Module1.BeginFixBody(p);
			Module1.BeginApp(p, k, Nodes.Fn(S, S), 1, true, null); Module1.Push(p, Nodes.Type("a")); Module1.PopContext(p);
			Module1.EndFixBody(p);
			Module1.EndFix(p);
		}, true));
		// an exported int 0 is defined; a function's null value is not
		void* x = Nodes.Var("x", I, true);
		Assert.Equal("0", Nodes.Run(false, p => { Module1.Push(p, 0); Module1.BeginLet(p, x); Str(p, 0, x); Module1.EndLet(p); }, true));
		e = Assert.Throws<RuntimeError>(() => Run(true, true, Nodes.Type("Mpl.Run.NumVal"), (p, f) => Module1.Link(p, Nodes.Type("RegionTests.Undefined")), (p, f) => Module1.Link(p, Nodes.Type("RegionTests.Undefined")),
			(p, f) => F(p, f, 4, () => Module1.Push(p, 0))));
		Assert.Equal(4, e.Tag);
		Assert.Equal("undefined value", e.Message);
		// an exported string is stored, an exported null raises
		void* v = Nodes.Var("v", S, true);
		object Export(Code value) => Nodes.Run(false, p => { value(p, null); Module1.BeginLet(p, v); Module1.Push(p, v); Module1.EndLet(p); }, true);
		Assert.Equal("a", Export((p, f) => Module1.Push(p, Nodes.Type("a"))));
		e = Assert.Throws<RuntimeError>(() => Export((p, f) => Call(p, Nodes.Type("System.Environment.GetEnvironmentVariable"), Nodes.Fn(S, S), false, 0, () => Module1.Push(p, Nodes.Type("RegionTestsUnset")))));
		Assert.Equal("undefined value", e.Message);
	}
}
