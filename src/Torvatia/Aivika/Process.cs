/*
 * Tracks, for each run, whether a process has a suspended continuation, and builds the steps that
 * suspend, resume or delay it. push fills the run's slot; on first use it also makes the slot and
 * registers its removal as a run finalizer. pop empties the slot and hands back what it held,
 * while peek only reads. The public steps wrap closures that work on this same per-run state.
 */
namespace Torvatia.Aivika
{
    using AgentSupport;
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Core;
    using C = Microsoft.FSharp.Core.PrintfModule;

    /// <summary>
    /// A process of a model: per run, at most one pending continuation.
    /// </summary>
    public class Process
    {
        internal readonly Env e;

        /// <summary>
        /// Maps a run Id to a cell whose option is null when nothing is pending.
        /// </summary>
        internal FSharpRef<FSharpMap<long, FSharpRef<FSharpOption<Dynamics<FSharpFunc<Unit, Unit>>>>>> dict =
            new FSharpRef<FSharpMap<long, FSharpRef<FSharpOption<Dynamics<FSharpFunc<Unit, Unit>>>>>>(MapModule.Empty<long, FSharpRef<FSharpOption<Dynamics<FSharpFunc<Unit, Unit>>>>>());

        internal FSharpRef<FSharpMap<long, Unit>> dictFin = new FSharpRef<FSharpMap<long, Unit>>(MapModule.Empty<long, Unit>());

        public Process(Env e)
        {
            this.e = e;
        }

        internal FSharpOption<Dynamics<FSharpFunc<Unit, Unit>>> peek(Run run)
        {
            FSharpRef<FSharpOption<Dynamics<FSharpFunc<Unit, Unit>>>> entry;
            // A run with no entry and a run with an empty slot both give null.
            return this.dict.contents.TryGetValue(run.Id, out entry) ? entry.contents : null;
        }

        internal void push(Run run, Dynamics<FSharpFunc<Unit, Unit>> k)
        {
            long runId = run.Id;
            FSharpRef<FSharpOption<Dynamics<FSharpFunc<Unit, Unit>>>> entry;
            if (!this.dict.contents.TryGetValue(runId, out entry))
            {
                // The slot is made on the run's first push, and its removal is added to the run's
                // finalizers at once.
                entry = new FSharpRef<FSharpOption<Dynamics<FSharpFunc<Unit, Unit>>>>(null);
                SimulationClosures.SetProcessEntry(this, runId, entry, null);
                SimulationClosures.MarkProcessFinalized(this, runId, null);
                run.Finalizers.Add(FSharpFunc<Unit, Unit>.FromConverter(_ => { SimulationClosures.RemoveProcessEntries(this, runId, null); return null; }));
            }
            // A second push while a continuation is pending fails with this message, so a process
            // is suspended at most once at a time.
            if (entry.contents != null)
            {
                C.PrintFormatToStringThen<Unit, Unit>(new SimulationClosures.ThrowStringFailure(), new PrintfFormat<Unit, Unit, string, Unit>("The process is already passive"));
            }
            entry.contents = FSharpOption<Dynamics<FSharpFunc<Unit, Unit>>>.Some(k);
        }

        internal FSharpOption<Dynamics<FSharpFunc<Unit, Unit>>> pop(Run run)
        {
            FSharpOption<Dynamics<FSharpFunc<Unit, Unit>>> k = this.peek(run);
            // The map is indexed only when peek found a value, which also means the entry exists;
            // a run never pushed gives null and leaves the map untouched.
            if (k != null)
            {
                this.dict.contents[run.Id].contents = null;
            }
            return k;
        }

        public DynamicsCont<bool> IsPassive
        {
            get { return new DynamicsCont<bool>(new SimulationClosures.ProcessPeekDynamics { @this = this }); }
        }

        public DynamicsCont<Unit> Passivate
        {
            get { return new DynamicsCont<Unit>(new SimulationClosures.ProcessPushDynamics { @this = this }); }
        }

        public DynamicsCont<Unit> Reactivate
        {
            get { return new DynamicsCont<Unit>(new SimulationClosures.ProcessPopDynamics { @this = this }); }
        }

        /// <summary>
        /// The step taken when a hold-until is over: the process goes on at once, at that time.
        /// </summary>
        public DynamicsCont<Unit> Activate
        {
            // Returning unit resumes the success continuation at once, at the current point.
            get { return DynamicsContWorkflow.dynamicscont.Return<Unit>(null); }
        }

        public DynamicsCont<Unit> Hold(double dt)
        {
            return new DynamicsCont<Unit>(new SimulationClosures.ProcessHoldRelativeDispatch(this, dt));
        }

        public DynamicsCont<Unit> HoldD(Dynamics<double> dt)
        {
            return new DynamicsCont<Unit>(new SimulationClosures.ProcessHoldRelativeDynamicDispatch(this, dt));
        }

        public DynamicsCont<Unit> HoldUntil(double t)
        {
            // Delay defers the closure until the step runs, and sends any throw in it to the error
            // continuation.
            return DynamicsContWorkflow.dynamicscont.Delay<Unit>(new SimulationClosures.ProcessHoldContinuation(this, t));
        }

        public DynamicsCont<Unit> HoldUntilD(Dynamics<double> t)
        {
            return DynamicsContWorkflow.dynamicscont.Delay<Unit>(new SimulationClosures.ProcessHoldDynamicContinuation(this, t));
        }
    }
}
