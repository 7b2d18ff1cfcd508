using System;
using gen;
using Mpl.Run;
using Xunit;

/// <summary>Exception blocks, Throw and the value, returns and fall-through of a block.</summary>
public unsafe class TryTests {
	static readonly Term S = Nodes.Type("System.String"), I = Nodes.Type("System.Int32"), E = Nodes.Type("System.Exception");
	static readonly void*** Bool = Nodes.DataType((IntPtr)Nodes.Con(0), (IntPtr)Nodes.Con(1));
	static readonly void* e = Nodes.Var("e", E);
	static readonly Term Concat = Nodes.Type("System.String.Concat(System.String, System.String)"), ToStr = Nodes.Type("System.Convert.ToString(System.Int32)");
	static readonly Term Msg = Nodes.Type("System.Exception.get_Message"), Sub = Nodes.Type("Mpl.Run.Primitive.ISub");

	static void Str(AsmProxy* p, string s) { Module1.Push(p, Nodes.Type(s)); }

	// f(args): a foreign method or a module function.
	static void Call(AsmProxy* p, Term f, Term ty, bool tail, params Action[] args) {
		Module1.BeginApp(p, f, ty, args.Length, tail, null);
		foreach (Action a in args) a();
		Module1.PopContext(p);
	}

	// case x < 1 of true -> small | false -> big
	static void If(AsmProxy* p, Action x, Action small, Action big) {
		Module1.GetDataRep(p, Bool);
		Module1.BeginApp(p, 3, Nodes.Fn(I, I, Nodes.Type("System.Boolean")), 2, false, null);
		x(); Module1.Push(p, 1);
		Module1.PopContext(p);
		Module1.BeginCase(p, Bool, 2);
		Module1.BeginAlt(p, Nodes.DataCon(Bool, 1)); small(); Module1.EndAlt(p);
		Module1.BeginAlt(p, Nodes.DataCon(Bool, 0)); big(); Module1.EndAlt(p);
		Module1.EndCase(p);
	}

	// try body catch e -> handler
	static void Try(AsmProxy* p, Action body, Action handler) {
		Module1.BeginExceptionBlock(p, S);
		body();
		Module1.BeginCatchBlock(p, e);
		handler();
		Module1.EndExceptionBlock(p);
	}

	static void Message(AsmProxy* p) { Call(p, Msg, Nodes.Fn(E, S), false, () => Module1.Push(p, e)); }

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void ThrownMessageReachesHandler(bool lightweight) {
		Assert.Equal("boom", Nodes.Run(lightweight, p => Try(p, () => Module1.Throw(p, Nodes.Str("boom")), () => Message(p))));
		Assert.Equal("boom", Assert.Throws<RuntimeError>(() => Nodes.Run(lightweight, p => Module1.Throw(p, Nodes.Str("boom")))).Message);
		// body and handler both throw: the block still ends; nested in another try's body, the outer handler runs
		Program both = p => Try(p, () => Module1.Throw(p, Nodes.Str("first")), () => Module1.Throw(p, Nodes.Str("second")));
		Assert.Equal("second", Assert.Throws<RuntimeError>(() => Nodes.Run(lightweight, both)).Message);
		Assert.Equal("second", Nodes.Run(lightweight, p => Try(p, () => both(p), () => Message(p))));
	}

	// (try (case n < 1 of true -> a | false -> b) catch e -> h) + "!"
	static object Block(bool lightweight, int n, Action<IntPtr> a, Action<IntPtr> b, Action<IntPtr> h) {
		return Nodes.Run(lightweight, p => Call(p, Concat, Nodes.Fn(S, S, S), false,
			() => Try(p, () => If(p, () => Module1.Push(p, n), () => a((IntPtr)p), () => b((IntPtr)p)), () => h((IntPtr)p)),
			() => Str(p, "!")));
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void ValuesReturnsAndFallThrough(bool lw) {
		Action<IntPtr> ret = q => { Str((AsmProxy*)q, "ret"); Module1.Return((AsmProxy*)q); };
		Action<IntPtr> fall = q => Str((AsmProxy*)q, "fall");
		Action<IntPtr> raise = q => Module1.Throw((AsmProxy*)q, Nodes.Str("boom"));
		Action<IntPtr> msg = q => Message((AsmProxy*)q);
		Action<IntPtr> msgret = q => { Message((AsmProxy*)q); Module1.Return((AsmProxy*)q); };
		// value of the body, value of the handler
		Assert.Equal("fall!", Block(lw, 5, raise, fall, msg));
		Assert.Equal("boom!", Block(lw, 0, raise, fall, msg));
		// return from the body, and fall-through from it, in one block
		Assert.Equal("ret", Block(lw, 0, ret, fall, msg));
		Assert.Equal("fall!", Block(lw, 5, ret, fall, msg));
		// return from the handler while the body falls through
		Assert.Equal("boom", Block(lw, 0, raise, fall, msgret));
		Assert.Equal("fall!", Block(lw, 5, raise, fall, msgret));
	}

	// fix f n = try (case n < 1 of true -> throw "boom" | false -> f (n - 1)) catch e -> return e.Message ^ ToString n in f 3
	[Fact]
	public void InsideFunction() {
		void* f = Nodes.Var("f", Nodes.Fn(I, S)), n = Nodes.Var("n", I);
		Assert.Equal("boom0", Nodes.Run(true, p => {
			Module1.BeginFix(p, false, Nodes.Vec((IntPtr)f), Nodes.Vec());
			Module1.DefineFunction(p, 0, Nodes.Vec((IntPtr)n), null);
			Module1.BeginFunction(p, Nodes.Vec((IntPtr)n), null);
			// the self tail call leaves the region; the tail call in the handler gets no tail prefix
			Try(p, () => If(p, () => Module1.Push(p, n), () => Module1.Throw(p, Nodes.Str("boom")),
				() => { Module1.BeginApp(p, f, Nodes.Fn(I, S), 1, true, null); Call(p, Sub, Nodes.Fn(I, I, I), false, () => Module1.Push(p, n), () => Module1.Push(p, 1)); Module1.PopContext(p); }),
				() => { Call(p, Concat, Nodes.Fn(S, S, S), true, () => Message(p), () => Call(p, ToStr, Nodes.Fn(I, S), false, () => Module1.Push(p, n))); Module1.Return(p); });
			Module1.EndFunction(p);
			Module1.BeginFixBody(p);
			Module1.BeginApp(p, f, Nodes.Fn(I, S), 1, false, null);
			Module1.Push(p, 3);
			Module1.PopContext(p);
			Module1.EndFixBody(p);
			Module1.EndFix(p);
		}));
	}
}
