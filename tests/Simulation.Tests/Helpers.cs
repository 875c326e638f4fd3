using System;
using System.Collections.Generic;
using Microsoft.FSharp.Core;
using Torvatia.Aivika;

namespace Simulation.Tests
{
    /// <summary>
    /// Shorthands for building models in the tests.
    /// </summary>
    internal static class H
    {
        public static FSharpFunc<A, B> Fn<A, B>(Func<A, B> f)
        {
            return FSharpFunc<A, B>.FromConverter(new Converter<A, B>(f));
        }

        public static Dynamics<T> Dyn<T>(Func<Parameters, T> f)
        {
            return new Dynamics<T>(Fn(f));
        }

        public static DynamicsCont<U> Then<T, U>(this DynamicsCont<T> m, Func<T, DynamicsCont<U>> k)
        {
            return DynamicsContWorkflow.dynamicscont.Bind(m, Fn(k));
        }

        public static DynamicsCont<T> Ret<T>(T x)
        {
            return DynamicsContWorkflow.dynamicscont.Return(x);
        }

        /// <summary>
        /// Runs m at ps, handing its result to done.
        /// </summary>
        public static void Start<T>(DynamicsCont<T> m, Parameters ps, Action<T> done)
        {
            DynamicsContModule.Run(m, Fn<T, Unit>(x => { done(x); return null; })).Fun.Invoke(ps);
        }

        /// <summary>
        /// Starts a process at ps.
        /// </summary>
        public static void Go(DynamicsCont<Unit> m, Parameters ps)
        {
            Start(m, ps, _ => { });
        }

        /// <summary>
        /// A step that records the current time under a label, then goes on.
        /// </summary>
        public static DynamicsCont<Unit> Log(List<string> log, string label)
        {
            return DynamicsContModule.Lift(SD.Time).Then(t => { log.Add(label + "@" + t); return Ret<Unit>(null); });
        }

        /// <summary>
        /// Runs a model whose processes start at the start time and whose per-point computation
        /// processes the Env's due events, then logs the point when a log is given.
        /// </summary>
        public static void RunModel(Env env, Action<Parameters> start, Specs specs, List<string> log = null)
        {
            DynamicsModule.Run(Dyn(ps =>
            {
                start(ps);
                return DynamicsWorkflow.dynamics.Bind(env.Run, Fn<Unit, Dynamics<Unit>>(_ => Dyn<Unit>(p =>
                {
                    log?.Add("p@" + p.Time);
                    return null;
                })));
            }), specs);
        }

        public static Parameters At(Run run, double time)
        {
            return new Parameters(run, new Specs(0, 10, 1), time);
        }
    }
}
