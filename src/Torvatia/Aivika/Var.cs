/*
 * Keeps per-run variable state in maps keyed by the run's Id. For each run, Var stores a list of
 * times beside a list of values, while MemorylessVar stores a single cell of time and value. In
 * both, me creates the run's state on first evaluation and adds a run finalizer that removes it.
 * Reading and setting go through closures on the same maps, and find assumes the run's state
 * already exists.
 */
namespace Torvatia.Aivika
{
    using AgentSupport;
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Core;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A variable that keeps, per run, the history of its values, so that an event processed at
    /// its own, earlier time reads the value of that time.
    /// </summary>
    public class Var<T>
    {
        internal readonly Env e;

        /// <summary>
        /// The lists run in parallel: times[i] goes with values[i].
        /// </summary>
        internal FSharpRef<FSharpMap<long, Tuple<List<double>, List<T>>>> dict = new FSharpRef<FSharpMap<long, Tuple<List<double>, List<T>>>>(MapModule.Empty<long, Tuple<List<double>, List<T>>>());

        internal FSharpRef<FSharpMap<long, Unit>> dictFin = new FSharpRef<FSharpMap<long, Unit>>(MapModule.Empty<long, Unit>());

        /// <summary>
        /// Makes the run's history, [start time] and [init], on the run's first use.
        /// </summary>
        internal readonly Dynamics<Unit> me;

        internal readonly Dynamics<T> value;

        public Var(Env e, T init)
        {
            this.e = e;
            // Value returns this same Dynamics on every call.
            this.value = new Dynamics<T>(new SimulationClosures.VarValueLookup<T> { @this = this });
            this.me = new Dynamics<Unit>(FSharpFunc<Parameters, Unit>.FromConverter(ps =>
            {
                long runId = ps.Run.Id;
                // Once the run has an entry, evaluating me again does nothing.
                if (!this.dict.contents.ContainsKey(runId))
                {
                    SimulationClosures.SetVarHistory<T>(this, runId, new Tuple<List<double>, List<T>>(new List<double> { ps.Specs.StartTime }, new List<T> { init }), null);
                    SimulationClosures.MarkVarFinalized<T>(this, runId, null);
                    // The finalizer captures runId, so it removes only this run's entries.
                    ps.Run.Finalizers.Add(FSharpFunc<Unit, Unit>.FromConverter(_ => { SimulationClosures.RemoveVarEntries<T>(this, runId, null); return null; }));
                }
                return null;
            }));
        }

        internal Tuple<List<double>, List<T>> find(Parameters ps)
        {
            // Does not create the entry: for a run where me has not been evaluated, the map lookup
            // throws KeyNotFoundException.
            return this.dict.contents[ps.Run.Id];
        }

        public Dynamics<T> Value
        {
            get { return this.value; }
        }

        public Dynamics<Unit> SetValue(T a)
        {
            return new Dynamics<Unit>(new SimulationClosures.VarSetValue<T>(this, a));
        }
    }

    /// <summary>
    /// A variable that keeps only the last (time, value) of each run.
    /// </summary>
    public class MemorylessVar<T>
    {
        /// <summary>
        /// Maps a run Id to a cell holding one (time, value) pair.
        /// </summary>
        internal FSharpRef<FSharpMap<long, FSharpRef<Tuple<double, T>>>> dict = new FSharpRef<FSharpMap<long, FSharpRef<Tuple<double, T>>>>(MapModule.Empty<long, FSharpRef<Tuple<double, T>>>());

        internal FSharpRef<FSharpMap<long, Unit>> dictFin = new FSharpRef<FSharpMap<long, Unit>>(MapModule.Empty<long, Unit>());

        /// <summary>
        /// Makes the run's cell, (start time, init), on the run's first use.
        /// </summary>
        internal readonly Dynamics<Unit> me;

        public MemorylessVar(T init)
        {
            this.me = new Dynamics<Unit>(FSharpFunc<Parameters, Unit>.FromConverter(ps =>
            {
                long runId = ps.Run.Id;
                if (!this.dict.contents.ContainsKey(runId))
                {
                    SimulationClosures.SetMemorylessVarValue<T>(this, runId, new FSharpRef<Tuple<double, T>>(new Tuple<double, T>(ps.Specs.StartTime, init)), null);
                    SimulationClosures.MarkMemorylessVarFinalized<T>(this, runId, null);
                    ps.Run.Finalizers.Add(FSharpFunc<Unit, Unit>.FromConverter(_ => { SimulationClosures.RemoveMemorylessVarEntries<T>(this, runId, null); return null; }));
                }
                return null;
            }));
        }

        internal FSharpRef<Tuple<double, T>> find(Parameters ps)
        {
            // Like Var.find, this throws for a run whose cell me has not made.
            return this.dict.contents[ps.Run.Id];
        }

        public Dynamics<T> Value
        {
            // Each read of Value builds a new Dynamics over the same map.
            get { return new Dynamics<T>(new SimulationClosures.MemorylessVarReadValue<T> { @this = this }); }
        }

        public Dynamics<Unit> SetValue(T a)
        {
            return new Dynamics<Unit>(new SimulationClosures.MemorylessVarSetValue<T>(this, a));
        }
    }
}
