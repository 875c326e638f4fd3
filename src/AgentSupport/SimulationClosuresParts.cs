/*
 * Gives the bodies of closures that keep per-run state in maps keyed by the run's Id: an
 * environment's event queues, and a resource's free counts and waiting lists. Each piece of state
 * is made on the run's first use. At that moment a finalizer that removes it is added to the run,
 * so the state is dropped when DynamicsModule.Run finishes. The dispatch closure puts a
 * continuation into the run's queue under a time evaluated at dispatch. The request closure either
 * takes a free unit and continues at once, or parks the success half of its continuation. The
 * constructors store the owner and its continuation in the closure's fields.
 */
namespace AgentSupport {
    using Torvatia.Aivika;
    using System.Collections.Generic;
    using System;
    using Microsoft.FSharp.Core;
    using M = Microsoft.FSharp.Collections.MapModule;
    using Queue = Torvatia.Aivika.PriorityQueue<Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>>>;
    using UnitCont = Torvatia.Aivika.Dynamics<System.Tuple<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>>;

    /// <summary>
    /// The halves of the partial closures in SimulationClosures.cs that it leaves out.
    /// </summary>
    static partial class SimulationClosures {

        internal partial class EnvEntryRemover {

            public override Unit Invoke(Unit unitVar) {
                // EnvTimedDispatch registers this as a run finalizer, so the run's entry leaves
                // the environment's map once the run ends.
                RemoveEnvEntry(this.Environment, this.EntryKey, null);
                return null;
            }
        }

        internal partial class EnvTimedDispatch {

            /// <summary>
            /// On the run's first dispatch, makes its queue, with the specs' start time as the last
            /// processed time, and registers its removal for the run's end; then queues the
            /// continuation at the time evaluated now.
            /// </summary>
            public override Unit Invoke(Parameters ps) {
                long runId = ps.Run.Id;
                Queue queue;
                // Item3 of the run's entry is its event queue.
                if (M.ContainsKey(runId, this.Environment.dict.contents)) {
                    queue = M.Find(runId, this.Environment.dict.contents).Item3;
                }
                else {
                    queue = new Queue();
                    AddTimedEntry(this.Environment, runId, queue, ps.Specs.StartTime, null);
                    ps.Run.Finalizers.Add(new EnvEntryRemover(this.Environment, runId));
                }
                // The key is the time evaluated at the dispatching point ps. The continuation is
                // stored unevaluated, and Env.call evaluates it at the event's own time.
                queue.Enqueue(this.TimeDynamics.Fun.Invoke(ps), this.Continuation);
                return null;
            }
        }

        internal partial class ProcessPeekContinuation {

            internal ProcessPeekContinuation(Process process, Dynamics<Tuple<FSharpFunc<bool, Unit>, FSharpFunc<Exception, Unit>>> continuation) {
                this.@this = process;
                this.Continuation = continuation;
            }
        }

        internal partial class ProcessPushContinuation {

            internal ProcessPushContinuation(Process process, UnitCont continuation) {
                this.@this = process;
                this.Continuation = continuation;
            }
        }

        internal partial class ProcessPopContinuation {

            internal ProcessPopContinuation(Process process, UnitCont continuation) {
                this.@this = process;
                this.Continuation = continuation;
            }
        }

        internal partial class ResourceCountRequest {

            internal ResourceCountRequest(Resource resource, int number, Dynamics<Tuple<FSharpFunc<int, Unit>, FSharpFunc<Exception, Unit>>> continuation) {
                this.@this = resource;
                this.number = number;
                this.Continuation = continuation;
            }
        }

        internal partial class ResourceReleaseContinuation {

            internal ResourceReleaseContinuation(Resource resource, UnitCont continuation) {
                this.@this = resource;
                this.Continuation = continuation;
            }
        }

        internal partial class ResourceRequestClosure {

            internal ResourceRequestClosure(Resource resource, int number, UnitCont continuation) {
                this.@this = resource;
                this.number = number;
                this.Continuation = continuation;
            }

            /// <summary>
            /// Takes a unit and goes on, or, with none free, waits in the run's list until a release
            /// hands it one. The run's first request reserves its unit and registers the removal of
            /// the run's entries for the run's end.
            /// </summary>
            public override Unit Invoke(Parameters ps) {
                Resource resource = this.@this;
                long runId = ps.Run.Id;
                // The first request of a run goes on without looking at a count, since no count
                // exists yet for that run.
                if (!M.ContainsKey(runId, resource.dict.contents)) {
                    ReserveResourceUnit(resource, this.number, runId, null);
                    MarkResourceFinalized(resource, runId, null);
                    ps.Run.Finalizers.Add(FSharpFunc<Unit, Unit>.FromConverter(_ => { RemoveResourceEntries(resource, runId, null); return null; }));
                }
                else {
                    // The count holds this run's free units: a count of 2 becomes 1 and the
                    // request goes on, while at 0 the request waits.
                    FSharpRef<int> count = M.Find(runId, resource.dict.contents);
                    if (count.contents > 0) {
                        count.contents = count.contents - 1;
                    }
                    else {
                        LinkedList<Dynamics<FSharpFunc<Unit, Unit>>> waiting;
                        if (M.ContainsKey(runId, resource.dictQueues.contents)) {
                            waiting = M.Find(runId, resource.dictQueues.contents);
                        }
                        else {
                            // The waiting list is made on the run's first wait and stored under
                            // the run's Id; later waits append to it.
                            waiting = new LinkedList<Dynamics<FSharpFunc<Unit, Unit>>>();
                            SetResourceQueue(resource, runId, waiting, null);
                        }
                        // Only the success half of the pair is kept, as a Dynamics still to be
                        // evaluated; the error half is not stored.
                        waiting.AddLast(DynamicsModule.UnzipFst(this.Continuation));
                        // Returning without calling the continuation leaves the process suspended
                        // here.
                        return null;
                    }
                }
                // Once a unit is taken, the continuation pair is evaluated at ps and its success
                // half is called with unit, so the process continues at the same time.
                return this.Continuation.Fun.Invoke(ps).Item1.Invoke(null);
            }
        }
    }
}
