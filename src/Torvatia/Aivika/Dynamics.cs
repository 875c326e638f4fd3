namespace Torvatia.Aivika
{
    using Microsoft.FSharp.Core;
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// The time span of a simulation and its integration step.
    /// </summary>
    public class Specs
    {
        public readonly double StartTime;
        public readonly double StopTime;
        public readonly double DT;

        public Specs(double startTime, double stopTime, double dt)
        {
            this.StartTime = startTime;
            this.StopTime = stopTime;
            this.DT = dt;
        }
    }

    /// <summary>
    /// One simulation run. The per-run state of events, processes, resources and variables is
    /// keyed by Id, and registers in Finalizers what drops it when the run ends.
    /// </summary>
    public class Run
    {
        public readonly long Id = Interlocked.Increment(ref AgentSupport.SimulationClock.Counter);

        internal readonly List<FSharpFunc<Unit, Unit>> Finalizers = new List<FSharpFunc<Unit, Unit>>();
    }

    /// <summary>
    /// The point at which a Dynamics is evaluated: its run, the run's specs and the time.
    /// </summary>
    public class Parameters
    {
        public readonly Run Run;
        public readonly Specs Specs;
        public readonly double Time;

        public Parameters(Run run, Specs specs, double time)
        {
            this.Run = run;
            this.Specs = specs;
            this.Time = time;
        }
    }

    /// <summary>
    /// A value that depends on the point of the simulation.
    /// </summary>
    public class Dynamics<T>
    {
        public readonly FSharpFunc<Parameters, T> Fun;

        public Dynamics(FSharpFunc<Parameters, T> fun)
        {
            this.Fun = fun;
        }

        public static Dynamics<double> op_Addition(double a, Dynamics<double> b)
        {
            return Dynamics<double>.op_Addition(SD.Eta<double>(a), b);
        }

        public static Dynamics<double> op_Addition(Dynamics<double> a, Dynamics<double> b)
        {
            return new Dynamics<double>(FSharpFunc<Parameters, double>.FromConverter(ps => a.Fun.Invoke(ps) + b.Fun.Invoke(ps)));
        }
    }

    public class DynamicsBuilder
    {
        public Dynamics<T> Return<T>(T x)
        {
            return SD.Eta<T>(x);
        }

        public Dynamics<U> Bind<T, U>(Dynamics<T> m, FSharpFunc<T, Dynamics<U>> k)
        {
            return new Dynamics<U>(FSharpFunc<Parameters, U>.FromConverter(ps => k.Invoke(m.Fun.Invoke(ps)).Fun.Invoke(ps)));
        }

        public Dynamics<T> Delay<T>(FSharpFunc<Unit, Dynamics<T>> f)
        {
            return new Dynamics<T>(FSharpFunc<Parameters, T>.FromConverter(ps => f.Invoke(null).Fun.Invoke(ps)));
        }
    }

    [CompilationMapping(SourceConstructFlags.Module), AutoOpen]
    public static class DynamicsWorkflow
    {
        private static readonly DynamicsBuilder builder = new DynamicsBuilder();

        [CompilationMapping(SourceConstructFlags.Value)]
        public static DynamicsBuilder dynamics
        {
            get { return builder; }
        }
    }

    [RequireQualifiedAccess]
    public static class DynamicsModule
    {
        public static Dynamics<T0> UnzipFst<T0, T1>(Dynamics<Tuple<T0, T1>> d)
        {
            return new Dynamics<T0>(FSharpFunc<Parameters, T0>.FromConverter(ps => d.Fun.Invoke(ps).Item1));
        }

        /// <summary>
        /// Runs a model in a new Run. The model is evaluated once at the start time, which gives
        /// the computation for every point StartTime + n * DT up to StopTime; the run's finalizers
        /// are called when it ends.
        /// </summary>
        public static T[] Run<T>(Dynamics<Dynamics<T>> model, Specs specs)
        {
            Run run = new Run();
            try
            {
                Dynamics<T> m = model.Fun.Invoke(new Parameters(run, specs, specs.StartTime));
                T[] results = new T[(int)Math.Round((specs.StopTime - specs.StartTime) / specs.DT) + 1];
                for (int n = 0; n < results.Length; n++)
                {
                    results[n] = m.Fun.Invoke(new Parameters(run, specs, specs.StartTime + n * specs.DT));
                }
                return results;
            }
            finally
            {
                foreach (FSharpFunc<Unit, Unit> finalizer in run.Finalizers)
                {
                    finalizer.Invoke(null);
                }
            }
        }
    }
}
