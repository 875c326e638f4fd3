namespace Torvatia.Aivika
{
    using Microsoft.FSharp.Core;
    using System;

    /// <summary>
    /// A computation in continuation-passing style. f takes the continuation pair (success,
    /// error), as a Dynamics evaluated where the computation resumes, and gives the Dynamics that
    /// runs the computation.
    /// </summary>
    public class DynamicsCont<T>
    {
        internal readonly FSharpFunc<Dynamics<Tuple<FSharpFunc<T, Unit>, FSharpFunc<Exception, Unit>>>, Dynamics<Unit>> f;

        public DynamicsCont(FSharpFunc<Dynamics<Tuple<FSharpFunc<T, Unit>, FSharpFunc<Exception, Unit>>>, Dynamics<Unit>> f)
        {
            this.f = f;
        }
    }

    public static class DynamicsContBuilderImpl
    {
        /// <summary>
        /// Applies f to x, sending a throw there to econt; cont gets the result outside the
        /// protection, so that a throw inside cont is not routed twice.
        /// </summary>
        public static T2 protectDC<T0, T1, T2>(FSharpFunc<T0, T1> f, T0 x, FSharpFunc<T1, T2> cont, FSharpFunc<Exception, T2> econt)
        {
            T1 y;
            try
            {
                y = f.Invoke(x);
            }
            catch (Exception e)
            {
                return econt.Invoke(e);
            }
            return cont.Invoke(y);
        }
    }

    public class DynamicsContBuilder
    {
        public DynamicsCont<T> Return<T>(T x)
        {
            return new DynamicsCont<T>(FSharpFunc<Dynamics<Tuple<FSharpFunc<T, Unit>, FSharpFunc<Exception, Unit>>>, Dynamics<Unit>>.FromConverter(c =>
                new Dynamics<Unit>(FSharpFunc<Parameters, Unit>.FromConverter(ps => c.Fun.Invoke(ps).Item1.Invoke(x)))));
        }

        /// <summary>
        /// m runs with a continuation that, wherever m resumes, applies k and runs what k gives
        /// with the caller's continuation pair at that point.
        /// </summary>
        public DynamicsCont<U> Bind<T, U>(DynamicsCont<T> m, FSharpFunc<T, DynamicsCont<U>> k)
        {
            return new DynamicsCont<U>(FSharpFunc<Dynamics<Tuple<FSharpFunc<U, Unit>, FSharpFunc<Exception, Unit>>>, Dynamics<Unit>>.FromConverter(c =>
                m.f.Invoke(new Dynamics<Tuple<FSharpFunc<T, Unit>, FSharpFunc<Exception, Unit>>>(FSharpFunc<Parameters, Tuple<FSharpFunc<T, Unit>, FSharpFunc<Exception, Unit>>>.FromConverter(ps =>
                {
                    FSharpFunc<Exception, Unit> e = c.Fun.Invoke(ps).Item2;
                    return new Tuple<FSharpFunc<T, Unit>, FSharpFunc<Exception, Unit>>(
                        FSharpFunc<T, Unit>.FromConverter(a => DynamicsContBuilderImpl.protectDC<T, DynamicsCont<U>, Unit>(k, a, Resume<U>(c, ps), e)),
                        e);
                })))));
        }

        public DynamicsCont<T> Delay<T>(FSharpFunc<Unit, DynamicsCont<T>> g)
        {
            return new DynamicsCont<T>(FSharpFunc<Dynamics<Tuple<FSharpFunc<T, Unit>, FSharpFunc<Exception, Unit>>>, Dynamics<Unit>>.FromConverter(c =>
                new Dynamics<Unit>(FSharpFunc<Parameters, Unit>.FromConverter(ps =>
                    DynamicsContBuilderImpl.protectDC<Unit, DynamicsCont<T>, Unit>(g, null, Resume<T>(c, ps), c.Fun.Invoke(ps).Item2)))));
        }

        /// <summary>
        /// Runs a computation with the continuation pair c at ps.
        /// </summary>
        private static FSharpFunc<DynamicsCont<T>, Unit> Resume<T>(Dynamics<Tuple<FSharpFunc<T, Unit>, FSharpFunc<Exception, Unit>>> c, Parameters ps)
        {
            return FSharpFunc<DynamicsCont<T>, Unit>.FromConverter(m => m.f.Invoke(c).Fun.Invoke(ps));
        }
    }
}
