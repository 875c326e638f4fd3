/*
 * Provides combinators over DynamicsCont, a computation that gets its success and error
 * continuations through a Dynamics and yields a Dynamics<Unit>. Lift turns a plain Dynamics into
 * such a computation. Run closes one with a success function and an error handler that rethrows.
 * The other functions (return, flatten, map, apply, lifting curried functions of two to five
 * arguments, and zipping) are built only from the dynamicscont workflow's Delay, Bind and Return.
 * Each wraps its chain in Delay, and every multi-argument combinator runs its computations left to
 * right in parameter order.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.FSharp.Core;

namespace Torvatia.Aivika {
	/// <summary>
	/// From F#, this attribute means the members must be called through the module name, as
	/// DynamicsContModule.Map, and cannot be opened unqualified.
	/// </summary>
	[RequireQualifiedAccess]
	public static class DynamicsContModule {
		public static DynamicsCont<T0> Lift<T0>(Dynamics<T0> d) {
			return new DynamicsCont<T0>(FSharpFunc<Dynamics<Tuple<FSharpFunc<T0, Unit>, FSharpFunc<Exception, Unit>>>, Dynamics<Unit>>.FromConverter((c) =>
				new Dynamics<Unit>(FSharpFunc<Parameters, Unit>.FromConverter((ps) => {
					// The continuation pair is read at the same Parameters ps that d is later
					// evaluated at, so the continuations and the value belong to the same
					// simulation point.
					Tuple<FSharpFunc<T0, Unit>, FSharpFunc<Exception, Unit>> cont = c.Fun.Invoke(ps);
					FSharpFunc<Exception, Unit> e = cont.Item2;
					FSharpFunc<T0, Unit> f = cont.Item1;
					// d is evaluated inside the thunk given to protectDC, not before the call, so
					// its evaluation happens within protectDC with the error continuation e passed
					// alongside it.
					return DynamicsContBuilderImpl.protectDC<Unit, T0, Unit>(
						FSharpFunc<Unit, T0>.FromConverter((_) => d.Fun.Invoke(ps)),
						null,
						FSharpFunc<T0, Unit>.FromConverter((x) => f.Invoke(x)),
						e);
				}))
			));
		}

		public static Dynamics<Unit> Run<T0>(DynamicsCont<T0> m, FSharpFunc<T0, Unit> f)
		{
			// The continuation Dynamics ignores ps and yields f together with a handler that
			// rethrows any exception it receives. Errors routed to the error continuation
			// therefore reach whoever invokes the returned Dynamics<Unit>. Nothing in m runs until
			// that Dynamics is invoked with Parameters.
			return m.f.Invoke(new Dynamics<Tuple<FSharpFunc<T0, Unit>, FSharpFunc<Exception, Unit>>>(FSharpFunc<Parameters, Tuple<FSharpFunc<T0, Unit>, FSharpFunc<Exception, Unit>>>.FromConverter((ps) => new Tuple<FSharpFunc<T0, Unit>, FSharpFunc<Exception, Unit>>(f, FSharpFunc<Exception, Unit>.FromConverter((e) => { throw e; })))));
		}

		public static DynamicsCont<T0> Eta<T0>(T0 x)
		{
			// x is captured as given. Delay wraps the Return so it is only built when the result
			// is run.
			return DynamicsContWorkflow.dynamicscont.Delay<T0>(FSharpFunc<Unit, DynamicsCont<T0>>.FromConverter(_ => DynamicsContWorkflow.dynamicscont.Return<T0>(x)));
		}

		public static DynamicsCont<T0> Mu<T0>(DynamicsCont<DynamicsCont<T0>> mm)
		{
			// Binding mm to the identity function runs the outer computation first, then runs the
			// inner computation it produced under the same continuations.
			return DynamicsContWorkflow.dynamicscont.Delay<T0>(FSharpFunc<Unit, DynamicsCont<T0>>.FromConverter(_ => DynamicsContWorkflow.dynamicscont.Bind<DynamicsCont<T0>, T0>(mm, FSharpFunc<DynamicsCont<T0>, DynamicsCont<T0>>.FromConverter(m => m))));
		}

		public static DynamicsCont<T1> Map<T0, T1>(FSharpFunc<T0, T1> f, DynamicsCont<T0> m)
		{
			// Example: if m yields 3 and f doubles its input, Bind passes 3 to the lambda, which
			// returns 6.
			return DynamicsContWorkflow.dynamicscont.Delay<T1>(FSharpFunc<Unit, DynamicsCont<T1>>.FromConverter(_ => DynamicsContWorkflow.dynamicscont.Bind<T0, T1>(m, FSharpFunc<T0, DynamicsCont<T1>>.FromConverter(x => DynamicsContWorkflow.dynamicscont.Return<T1>(f.Invoke(x))))));
		}

		public static DynamicsCont<T1> Ap<T0, T1>(DynamicsCont<FSharpFunc<T0, T1>> mf, DynamicsCont<T0> m)
		{
			// mf is bound first, so any effects of producing the function happen before m runs;
			// the function is then applied to m's value.
			return DynamicsContWorkflow.dynamicscont.Delay<T1>(FSharpFunc<Unit, DynamicsCont<T1>>.FromConverter(
				(_) => DynamicsContWorkflow.dynamicscont.Bind<FSharpFunc<T0, T1>, T1>(mf, FSharpFunc<FSharpFunc<T0, T1>, DynamicsCont<T1>>.FromConverter(
					(func) => DynamicsContWorkflow.dynamicscont.Bind<T0, T1>(m, FSharpFunc<T0, DynamicsCont<T1>>.FromConverter(
						(x) => DynamicsContWorkflow.dynamicscont.Return<T1>(func.Invoke(x))
						))))));
		}

		public static DynamicsCont<T2> Lift2<T0, T1, T2>(FSharpFunc<T0, FSharpFunc<T1, T2>> f, DynamicsCont<T0> m1, DynamicsCont<T1> m2)
		{
			// InvokeFast applies the curried f to both values in one call. Example: with f = a =>
			// b => a - b, m1 yielding 5 and m2 yielding 2, the result is 3, because m1 is bound
			// first and supplies the first argument.
			return DynamicsContWorkflow.dynamicscont.Delay<T2>(FSharpFunc<Unit, DynamicsCont<T2>>.FromConverter(
				(_) => DynamicsContWorkflow.dynamicscont.Bind<T0, T2>(m1, FSharpFunc<T0, DynamicsCont<T2>>.FromConverter(
					(x1) => DynamicsContWorkflow.dynamicscont.Bind<T1, T2>(m2, FSharpFunc<T1, DynamicsCont<T2>>.FromConverter(
						(x2) => DynamicsContWorkflow.dynamicscont.Return<T2>((FSharpFunc<T0, T1>.InvokeFast<T2>(f, x1, x2)))
						))))));
		}

		public static DynamicsCont<T3> Lift3<T0, T1, T2, T3>(FSharpFunc<T0, FSharpFunc<T1, FSharpFunc<T2, T3>>> f, DynamicsCont<T0> m1, DynamicsCont<T1> m2, DynamicsCont<T2> m3)
		{
			// Same nesting as Lift2 with one more Bind: m1, m2 and m3 run in that order, and their
			// values fill f's arguments in the same order.
			return DynamicsContWorkflow.dynamicscont.Delay<T3>(FSharpFunc<Unit, DynamicsCont<T3>>.FromConverter(
				(_) => DynamicsContWorkflow.dynamicscont.Bind<T0, T3>(m1, FSharpFunc<T0, DynamicsCont<T3>>.FromConverter(
					(x1) => DynamicsContWorkflow.dynamicscont.Bind<T1, T3>(m2, FSharpFunc<T1, DynamicsCont<T3>>.FromConverter(
						(x2) => DynamicsContWorkflow.dynamicscont.Bind<T2, T3>(m3, FSharpFunc<T2, DynamicsCont<T3>>.FromConverter(
							(x3) => DynamicsContWorkflow.dynamicscont.Return<T3>((FSharpFunc<T0, T1>.InvokeFast<T2, T3>(f, x1, x2, x3)))
							))))))))
				;
		}

		public static DynamicsCont<T4> Lift4<T0, T1, T2, T3, T4>(FSharpFunc<T0, FSharpFunc<T1, FSharpFunc<T2, FSharpFunc<T3, T4>>>> f, DynamicsCont<T0> m1, DynamicsCont<T1> m2, DynamicsCont<T2> m3, DynamicsCont<T3> m4)
		{
			// Four nested Binds run m1 to m4 in order before f receives all four values through
			// InvokeFast.
			return DynamicsContWorkflow.dynamicscont.Delay<T4>(FSharpFunc<Unit, DynamicsCont<T4>>.FromConverter(
				(_) => DynamicsContWorkflow.dynamicscont.Bind<T0, T4>(m1, FSharpFunc<T0, DynamicsCont<T4>>.FromConverter(
					(x1) => DynamicsContWorkflow.dynamicscont.Bind<T1, T4>(m2, FSharpFunc<T1, DynamicsCont<T4>>.FromConverter(
						(x2) => DynamicsContWorkflow.dynamicscont.Bind<T2, T4>(m3, FSharpFunc<T2, DynamicsCont<T4>>.FromConverter(
							(x3) => DynamicsContWorkflow.dynamicscont.Bind<T3, T4>(m4, FSharpFunc<T3, DynamicsCont<T4>>.FromConverter(
								(x4) => DynamicsContWorkflow.dynamicscont.Return<T4>((FSharpFunc<T0, T1>.InvokeFast<T2, T3, T4>(f, x1, x2, x3, x4)))
								))))))))))
				;
		}

		public static DynamicsCont<T5> Lift5<T0, T1, T2, T3, T4, T5>(FSharpFunc<T0, FSharpFunc<T1, FSharpFunc<T2, FSharpFunc<T3, FSharpFunc<T4, T5>>>>> g, DynamicsCont<T0> m1, DynamicsCont<T1> m2, DynamicsCont<T2> m3, DynamicsCont<T3> m4, DynamicsCont<T4> m5)
		{
			// The function is named g here, but the shape matches Lift4: five Binds run m1 to m5
			// in order, then g gets x1 to x5 positionally.
			return DynamicsContWorkflow.dynamicscont.Delay<T5>(FSharpFunc<Unit, DynamicsCont<T5>>.FromConverter(
				(_) => DynamicsContWorkflow.dynamicscont.Bind<T0, T5>(m1, FSharpFunc<T0, DynamicsCont<T5>>.FromConverter(
					(x1) => DynamicsContWorkflow.dynamicscont.Bind<T1, T5>(m2, FSharpFunc<T1, DynamicsCont<T5>>.FromConverter(
						(x2) => DynamicsContWorkflow.dynamicscont.Bind<T2, T5>(m3, FSharpFunc<T2, DynamicsCont<T5>>.FromConverter(
							(x3) => DynamicsContWorkflow.dynamicscont.Bind<T3, T5>(m4, FSharpFunc<T3, DynamicsCont<T5>>.FromConverter(
								(x4) => DynamicsContWorkflow.dynamicscont.Bind<T4, T5>(m5, FSharpFunc<T4, DynamicsCont<T5>>.FromConverter(
								 (x5) => DynamicsContWorkflow.dynamicscont.Return<T5>((FSharpFunc<T0, T1>.InvokeFast<T2, T3, T4, T5>(g, x1, x2, x3, x4, x5)))
								 ))))))))))))
				;
		}

		public static DynamicsCont<Tuple<T0, T1>> Zip<T0, T1>(DynamicsCont<T0> m1, DynamicsCont<T1> m2)
		{
			// m1 runs before m2, and Item1 of the tuple holds m1's value. Example: m1 yielding "a"
			// and m2 yielding 7 gives ("a", 7).
			return DynamicsContWorkflow.dynamicscont.Delay<Tuple<T0, T1>>(FSharpFunc<Unit, DynamicsCont<Tuple<T0, T1>>>.FromConverter(_ =>
				DynamicsContWorkflow.dynamicscont.Bind<T0, Tuple<T0, T1>>(m1,
					FSharpFunc<T0, DynamicsCont<Tuple<T0, T1>>>.FromConverter((x1) =>
						DynamicsContWorkflow.dynamicscont.Bind<T1, Tuple<T0, T1>>(m2,
							FSharpFunc<T1, DynamicsCont<Tuple<T0, T1>>>.FromConverter((x2) =>
								DynamicsContWorkflow.dynamicscont.Return<Tuple<T0, T1>>(new Tuple<T0, T1>(x1, x2))))))))
			;
		}

		public static DynamicsCont<Tuple<T0, T1, T2>> Zip3<T0, T1, T2>(DynamicsCont<T0> m1, DynamicsCont<T1> m2, DynamicsCont<T2> m3)
		{
			// Three nested Binds run m1, m2 and m3 in order, and their values go into Item1, Item2
			// and Item3 respectively.
			return DynamicsContWorkflow.dynamicscont.Delay<Tuple<T0, T1, T2>>(FSharpFunc<Unit, DynamicsCont<Tuple<T0, T1, T2>>>.FromConverter(_ =>
				DynamicsContWorkflow.dynamicscont.Bind<T0, Tuple<T0, T1, T2>>(m1,
					FSharpFunc<T0, DynamicsCont<Tuple<T0, T1, T2>>>.FromConverter((x1) =>
						DynamicsContWorkflow.dynamicscont.Bind<T1, Tuple<T0, T1, T2>>(m2,
							FSharpFunc<T1, DynamicsCont<Tuple<T0, T1, T2>>>.FromConverter((x2) =>
								DynamicsContWorkflow.dynamicscont.Bind<T2, Tuple<T0, T1, T2>>(m3,
									FSharpFunc<T2, DynamicsCont<Tuple<T0, T1, T2>>>.FromConverter((x3) =>
										DynamicsContWorkflow.dynamicscont.Return<Tuple<T0, T1, T2>>(new Tuple<T0, T1, T2>(x1, x2, x3))))))))));
		}
	}
}
