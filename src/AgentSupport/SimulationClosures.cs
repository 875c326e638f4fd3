/*
 * Keeps per-run simulation state and builds the continuation steps that act on it. Each piece of
 * state sits in an immutable F# map keyed by run id and held in a shared ref, and the static
 * helpers register, mark or remove a run's entries by swapping in a new map under that ref's lock.
 * The nested FSharpFunc classes work in pairs: a *Dynamics or *Dispatch class receives a
 * continuation and wraps a per-run step in a Dynamics. When that step runs, it reads the run from
 * the Parameters, reads or changes that run's entry, and then calls the success half of the
 * continuation. Process steps peek, push, pop and hold. Resource steps report or return units and
 * resume the first waiter. Variable steps keep either a time-ordered history or one (time, value)
 * cell and reject writes dated before the stored time.
 */
namespace AgentSupport {
    using Torvatia.Aivika;
    using System.Collections.Generic;
    using System;
    using M = Microsoft.FSharp.Collections.MapModule;
    using C = Microsoft.FSharp.Core.PrintfModule;
    
    
    static partial class SimulationClosures {
        
        /// <summary>
        /// Registers a fresh record for runId in the environment's map: a call depth of zero, a
        /// last time seeded with startTime, and the run's priority queue of pending continuations.
        /// ReentrantCallGuard finds this tuple by runId and reads it by position, so the element
        /// order built here must match the order it reads.
        /// </summary>
        internal static void AddTimedEntry(Torvatia.Aivika.Env env, long runId, Torvatia.Aivika.PriorityQueue<Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>>> queue, double startTime, Microsoft.FSharp.Core.Unit unitVar0) {
            
            // Depth 0 lets the first ReentrantCallGuard call for this run go through; any non-zero
            // value makes the guard return at once.
            Microsoft.FSharp.Core.FSharpRef<int> callDepth = new Microsoft.FSharp.Core.FSharpRef<int>(0);
            // Held in a ref rather than as a bare value because ReentrantCallGuard passes this
            // same ref to the environment's call, so any value written there is seen by the next
            // call for the run.
            Microsoft.FSharp.Core.FSharpRef<Microsoft.FSharp.Core.FSharpOption<double>> lastTime = new Microsoft.FSharp.Core.FSharpRef<Microsoft.FSharp.Core.FSharpOption<double>>(Microsoft.FSharp.Core.FSharpOption<double>.Some(startTime));
            // Item1 is the depth, Item2 the last time and Item3 the queue; the refs and the queue
            // are shared objects, so later changes to them need no further map write.
            System.Tuple<Microsoft.FSharp.Core.FSharpRef<int>, Microsoft.FSharp.Core.FSharpRef<Microsoft.FSharp.Core.FSharpOption<double>>, Torvatia.Aivika.PriorityQueue<Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>>>> entry = new System.Tuple<Microsoft.FSharp.Core.FSharpRef<int>, Microsoft.FSharp.Core.FSharpRef<Microsoft.FSharp.Core.FSharpOption<double>>, Torvatia.Aivika.PriorityQueue<Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>>>>(callDepth, lastTime, queue);
            // The map is immutable, so the new map must be written back into the shared ref.
            // Runs on other threads swap the same ref, so each helper here reads and writes it
            // under the ref's lock; otherwise one run's entry could be lost.
            // FSharpMap.Add replaces any existing entry for the same runId, so re-registering a
            // run resets its depth and last time.
            lock (env.dict) {
                env.dict.contents = env.dict.contents.Add(runId, entry);
            }
        }
        
        /// <summary>
        /// Drops the run's record from the environment; F# Map.Remove on a key that is absent
        /// returns an equal map, so calling this for an unregistered run leaves the map unchanged.
        /// </summary>
        internal static void RemoveEnvEntry(Torvatia.Aivika.Env env, long runId, Microsoft.FSharp.Core.Unit unitVar0) {
            lock (env.dict) {
                // After this, ReentrantCallGuard finds no entry for runId and returns without
                // running anything for that run.
                env.dict.contents = env.dict.contents.Remove(runId);
            }
        }
        
        /// <summary>
        /// Stores a per-run count of number - 1 under the resource. For example, number = 3 stores
        /// 2, and ResourceCountRequest then reports 2 for this run, while a run with no entry
        /// reports the full 3.
        /// </summary>
        internal static void ReserveResourceUnit(Torvatia.Aivika.Resource resource, int number, long runId, Microsoft.FSharp.Core.Unit unitVar0) {
            // The count is kept in a ref so ResourceReleaseContinuation can raise and lower it in
            // place without rebuilding the map.
            Microsoft.FSharp.Core.FSharpRef<int> count = new Microsoft.FSharp.Core.FSharpRef<int>(number - 1);
            lock (resource.dict) {
                // Add replaces any count already stored for runId, so a second call resets the
                // run's count to number - 1.
                resource.dict.contents = resource.dict.contents.Add(runId, count);
            }
        }
        
        /// <summary>
        /// Stores the per-run list of waiting continuations. Entries are resumed in first-in,
        /// first-out order by ResourceReleaseContinuation.
        /// </summary>
        internal static void SetResourceQueue(Torvatia.Aivika.Resource resource, long runId, LinkedList<Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>>> queue, Microsoft.FSharp.Core.Unit unitVar0) {
            // The map holds the LinkedList object itself, and the list is mutable, so
            // ResourceReleaseContinuation removes waiters from it in place without writing the map
            // again.
            lock (resource.dictQueues) {
                resource.dictQueues.contents = resource.dictQueues.contents.Add(runId, queue);
            }
        }
        
        /// <summary>
        /// Marks that the run has a finalization entry for this process; the stored value is null,
        /// the unit value, so only the presence of the key carries information.
        /// </summary>
        internal static void MarkProcessFinalized(Torvatia.Aivika.Process process, long runId, Microsoft.FSharp.Core.Unit unitVar0) {
            lock (process.dictFin) {
                process.dictFin.contents = process.dictFin.contents.Add(runId, null);
            }
        }
        
        /// <summary>
        /// Clears both per-run maps of the process. The two locks are taken one after the other and
        /// never held together, so between the two steps another thread can see the run gone from
        /// dict but still present in dictFin.
        /// </summary>
        internal static void RemoveProcessEntries(Torvatia.Aivika.Process process, long runId, Microsoft.FSharp.Core.Unit unitVar0) {
            lock (process.dict) {
                // Remove on a key that is absent leaves the map unchanged, so clearing a run that
                // never set an entry has no effect.
                process.dict.contents = process.dict.contents.Remove(runId);
            }
            lock (process.dictFin) {
                // The finalization mark goes after the entry itself; once both steps are done,
                // nothing for runId remains in this process.
                process.dictFin.contents = process.dictFin.contents.Remove(runId);
            }
        }
        
        /// <summary>
        /// Stores a ref to an optional continuation for the run. Because the map keeps the ref,
        /// later pushes and pops can change its contents without another locked map write.
        /// </summary>
        internal static void SetProcessEntry(Torvatia.Aivika.Process process, long runId, Microsoft.FSharp.Core.FSharpRef<Microsoft.FSharp.Core.FSharpOption<Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>>>> entry, Microsoft.FSharp.Core.Unit unitVar0) {
            lock (process.dict) {
                process.dict.contents = process.dict.contents.Add(runId, entry);
            }
        }
        
        /// <summary>
        /// Marks the run as having a finalization entry for this resource; the value is null, so
        /// only the key matters.
        /// </summary>
        internal static void MarkResourceFinalized(Torvatia.Aivika.Resource resource, long runId, Microsoft.FSharp.Core.Unit unitVar0) {
            lock (resource.dictFin) {
                resource.dictFin.contents = resource.dictFin.contents.Add(runId, null);
            }
        }
        
        /// <summary>
        /// Clears all three per-run maps of the resource: the count, the waiting list and the
        /// finalization mark. Each lock is taken and released in turn, so other threads can observe
        /// the steps partly done.
        /// </summary>
        internal static void RemoveResourceEntries(Torvatia.Aivika.Resource resource, long runId, Microsoft.FSharp.Core.Unit unitVar0) {
            lock (resource.dict) {
                // With the count gone, a later ResourceCountRequest for this run falls back to the
                // full number, and ResourceReleaseContinuation throws.
                resource.dict.contents = resource.dict.contents.Remove(runId);
            }
            lock (resource.dictQueues) {
                // Removing the map entry does not empty the LinkedList itself; any holder of that
                // list still sees its waiters.
                resource.dictQueues.contents = resource.dictQueues.contents.Remove(runId);
            }
            lock (resource.dictFin) {
                resource.dictFin.contents = resource.dictFin.contents.Remove(runId);
            }
        }

        /// <summary>
        /// Sets the finalization mark for a history-keeping variable; the value is null and only
        /// the key counts.
        /// </summary>
        internal static void MarkVarFinalized<T>(Torvatia.Aivika.Var<T> variable, long runId, Microsoft.FSharp.Core.Unit unitVar0) {
            lock (variable.dictFin) {
                variable.dictFin.contents = variable.dictFin.contents.Add(runId, null);
            }
        }

        /// <summary>
        /// Removes the run's history and its finalization mark, each under its own lock and in that
        /// order.
        /// </summary>
        internal static void RemoveVarEntries<T>(Torvatia.Aivika.Var<T> variable, long runId, Microsoft.FSharp.Core.Unit unitVar0) {
            lock (variable.dict) {
                variable.dict.contents = variable.dict.contents.Remove(runId);
            }
            lock (variable.dictFin) {
                variable.dictFin.contents = variable.dictFin.contents.Remove(runId);
            }
        }
        
        /// <summary>
        /// Stores the run's history as a pair of parallel lists: times in Item1 and values in
        /// Item2, with the same index linking them. VarValueLookup needs both lists non-empty and
        /// times in ascending order. VarSetValue keeps that order by only appending later times.
        /// </summary>
        internal static void SetVarHistory<T>(Torvatia.Aivika.Var<T> variable, long runId, System.Tuple<List<double>, List<T>> history, Microsoft.FSharp.Core.Unit unitVar0) {
            lock (variable.dict) {
                // Add replaces any earlier history for runId, so the previous lists are no longer
                // reachable through this map.
                variable.dict.contents = variable.dict.contents.Add(runId, history);
            }
        }
        
        /// <summary>
        /// Sets the finalization mark for a variable that keeps only its latest value; the value is
        /// null.
        /// </summary>
        internal static void MarkMemorylessVarFinalized<T>(Torvatia.Aivika.MemorylessVar<T> variable, long runId, Microsoft.FSharp.Core.Unit unitVar0) {
            lock (variable.dictFin) {
                variable.dictFin.contents = variable.dictFin.contents.Add(runId, null);
            }
        }
        
        /// <summary>
        /// Removes the run's value cell and its finalization mark, one lock at a time.
        /// </summary>
        internal static void RemoveMemorylessVarEntries<T>(Torvatia.Aivika.MemorylessVar<T> variable, long runId, Microsoft.FSharp.Core.Unit unitVar0) {
            lock (variable.dict) {
                variable.dict.contents = variable.dict.contents.Remove(runId);
            }
            lock (variable.dictFin) {
                variable.dictFin.contents = variable.dictFin.contents.Remove(runId);
            }
        }
        
        /// <summary>
        /// The stored ref holds one (time, value) pair. MemorylessVarSetValue replaces the ref's
        /// contents rather than the map entry, so readers holding the ref see the new pair.
        /// </summary>
        internal static void SetMemorylessVarValue<T>(Torvatia.Aivika.MemorylessVar<T> variable, long runId, Microsoft.FSharp.Core.FSharpRef<System.Tuple<double, T>> value, Microsoft.FSharp.Core.Unit unitVar0) {
            lock (variable.dict) {
                variable.dict.contents = variable.dict.contents.Add(runId, value);
            }
        }
        
        /// <summary>
        /// Runs the environment's call for the current run only when no call for that run is
        /// already active. The run's depth ref serves as a busy flag. A run without a record from
        /// AddTimedEntry, or a nested call made while the depth is 1, returns unit without doing
        /// anything. The try/finally puts the depth back to 0 even when the call throws.
        /// </summary>
        [System.Serializable()]
        internal class ReentrantCallGuard : Microsoft.FSharp.Core.FSharpFunc<Torvatia.Aivika.Parameters, Microsoft.FSharp.Core.Unit> {
            
            /// <summary>
            /// The environment whose per-run map and call method the guard uses.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Torvatia.Aivika.Env @this;
            
            /// <summary>
            /// Unpacks run, specs and time from the Parameters once, since all three are passed on
            /// to the environment's call.
            /// </summary>
            public override Microsoft.FSharp.Core.Unit Invoke(Torvatia.Aivika.Parameters ps) {
                Torvatia.Aivika.Run run = ps.Run;
                Torvatia.Aivika.Specs specs = ps.Specs;
                double time = ps.Time;
                long runId = run.Id;
                // An unregistered run is ignored rather than reported, so removing a run with
                // RemoveEnvEntry silences any later guard calls for it.
                if (M.ContainsKey<long, System.Tuple<Microsoft.FSharp.Core.FSharpRef<int>, Microsoft.FSharp.Core.FSharpRef<Microsoft.FSharp.Core.FSharpOption<double>>, Torvatia.Aivika.PriorityQueue<Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>>>>>(runId, this.@this.dict.contents)) {
                    // ContainsKey followed by Find reads the map twice; both reads use the current
                    // contents of the ref.
                    System.Tuple<Microsoft.FSharp.Core.FSharpRef<int>, Microsoft.FSharp.Core.FSharpRef<Microsoft.FSharp.Core.FSharpOption<double>>, Torvatia.Aivika.PriorityQueue<Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>>>> entry = M.Find<long, System.Tuple<Microsoft.FSharp.Core.FSharpRef<int>, Microsoft.FSharp.Core.FSharpRef<Microsoft.FSharp.Core.FSharpOption<double>>, Torvatia.Aivika.PriorityQueue<Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>>>>>(runId, this.@this.dict.contents);
                    Microsoft.FSharp.Core.FSharpRef<Microsoft.FSharp.Core.FSharpOption<double>> lastTime = entry.Item2;
                    Torvatia.Aivika.PriorityQueue<Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>>> queue = entry.Item3;
                    Microsoft.FSharp.Core.FSharpRef<int> callDepth = entry.Item1;
                    // Depth 0 means no call for this run is in progress. A call made from inside
                    // an event sees 1 and falls to the else branch, so events are never processed
                    // re-entrantly for the same run.
                    if ((callDepth.contents == 0)) {
                        // The depth is raised before the call starts, so any nested guard call
                        // made during it is turned away.
                        callDepth.contents = (callDepth.contents + 1);
                        // The depth is lowered even when an event throws, so that a later call
                        // for this run still processes its events.
                        try {
                            // Hands over the shared lastTime ref and the run's queue together with
                            // the requested time; the guard itself never reads or writes lastTime.
                            this.@this.call(run, specs, lastTime, time, queue);
                        }
                        finally {
                            callDepth.contents = (callDepth.contents - 1);
                        }
                        return null;
                    }
                    else {
                        // Returning unit here drops the nested request; the outer call that is
                        // already running is the only one that processes the run's events.
                        return null;
                    }
                }
                else {
                    return null;
                }
            }
        }
        
        [System.Serializable()]
        internal partial class EnvEntryRemover : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit> {
            
            /// <summary>
            /// Environment captured by this closure.
            /// </summary>
            public Torvatia.Aivika.Env Environment;
            
            /// <summary>
            /// Run key captured together with the environment.
            /// </summary>
            public long EntryKey;
            
            /// <summary>
            /// Only stores the two values; nothing is looked up or removed when the object is
            /// built.
            /// </summary>
            internal EnvEntryRemover(Torvatia.Aivika.Env environment, long entryKey) {
                this.Environment = environment;
                this.EntryKey = entryKey;
            }
        }
        
        [System.Serializable()]
        internal partial class EnvTimedDispatch : Microsoft.FSharp.Core.FSharpFunc<Torvatia.Aivika.Parameters, Microsoft.FSharp.Core.Unit> {
            
            /// <summary>
            /// Environment captured for the timed dispatch.
            /// </summary>
            public Torvatia.Aivika.Env Environment;
            
            /// <summary>
            /// Time held as a Dynamics rather than a fixed number, so it is evaluated only when the
            /// closure runs.
            /// </summary>
            public Torvatia.Aivika.Dynamics<double> TimeDynamics;
            
            /// <summary>
            /// Continuation captured together with its time; building the object evaluates neither.
            /// </summary>
            public Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>> Continuation;
            
            /// <summary>
            /// Only stores its three arguments; no dispatch happens at construction.
            /// </summary>
            internal EnvTimedDispatch(Torvatia.Aivika.Env environment, Torvatia.Aivika.Dynamics<double> timeDynamics, Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>> continuation) {
                this.Environment = environment;
                this.TimeDynamics = timeDynamics;
                this.Continuation = continuation;
            }
        }
        
        [System.Serializable()]
        internal partial class ProcessPeekContinuation : Microsoft.FSharp.Core.FSharpFunc<Torvatia.Aivika.Parameters, Microsoft.FSharp.Core.Unit> {
            
            /// <summary>
            /// The process whose per-run stored continuation is inspected.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Torvatia.Aivika.Process @this;
            
            /// <summary>
            /// Continuation that yields a pair of a success function taking bool and an error
            /// function taking Exception; only the success function is called here.
            /// </summary>
            public Torvatia.Aivika.Dynamics<System.Tuple<Microsoft.FSharp.Core.FSharpFunc<bool, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>> Continuation;
            
            /// <summary>
            /// Passes true to the continuation when peek returns Some for the run and false when it
            /// returns None (null). The stored continuation is not removed or run.
            /// </summary>
            public override Microsoft.FSharp.Core.Unit Invoke(Torvatia.Aivika.Parameters ps) {
                Torvatia.Aivika.Run run = ps.Run;
                // F# represents None as null, so comparing the option with null is how Some is
                // detected.
                bool hasPending = (this.@this.peek(run) != null);
                // The continuation is itself a Dynamics, so it is evaluated with the same
                // Parameters to get its (success, error) pair before the success branch is called.
                System.Tuple<Microsoft.FSharp.Core.FSharpFunc<bool, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>> cont = this.Continuation.Fun.Invoke(ps);
                return cont.Item1.Invoke(hasPending);
            }
        }
        
        /// <summary>
        /// Adapts the peek step to the shape DynamicsCont expects, a function from a continuation
        /// to a Dynamics&lt;unit&gt;. Calling it builds the step but runs nothing until the
        /// returned Dynamics is invoked.
        /// </summary>
        [System.Serializable()]
        internal class ProcessPeekDynamics : Microsoft.FSharp.Core.FSharpFunc<Torvatia.Aivika.Dynamics<System.Tuple<Microsoft.FSharp.Core.FSharpFunc<bool, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>>, Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.Unit>> {
            
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Torvatia.Aivika.Process @this;
            
            /// <summary>
            /// Each invocation creates a new ProcessPeekContinuation capturing this process and the
            /// given continuation.
            /// </summary>
            public override Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.Unit> Invoke(Torvatia.Aivika.Dynamics<System.Tuple<Microsoft.FSharp.Core.FSharpFunc<bool, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>> continuation) {
                return new Dynamics<Microsoft.FSharp.Core.Unit>(new ProcessPeekContinuation(this.@this, continuation));
            }
        }
        
        [System.Serializable()]
        internal partial class ProcessPushContinuation : Microsoft.FSharp.Core.FSharpFunc<Torvatia.Aivika.Parameters, Microsoft.FSharp.Core.Unit> {
            
            /// <summary>
            /// The process that receives the pushed continuation.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Torvatia.Aivika.Process @this;
            
            /// <summary>
            /// The caller's continuation; push stores only its success half.
            /// </summary>
            public Torvatia.Aivika.Dynamics<System.Tuple<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>> Continuation;
            
            /// <summary>
            /// Suspends the caller: the success half of its continuation is stored in the process
            /// for this run and is not called. The step returns unit, so control resumes only when
            /// ProcessPopContinuation pops and runs what was stored.
            /// </summary>
            public override Microsoft.FSharp.Core.Unit Invoke(Torvatia.Aivika.Parameters ps) {
                // UnzipFst keeps Item1 of the pair, so the error half is not stored and a later
                // resume cannot reach it.
                this.@this.push(ps.Run, Torvatia.Aivika.DynamicsModule.UnzipFst<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>(this.Continuation));
                return null;
            }
        }
        
        /// <summary>
        /// Wraps ProcessPushContinuation so a push can be bound in the DynamicsCont workflow like
        /// the other steps.
        /// </summary>
        [System.Serializable()]
        internal class ProcessPushDynamics : Microsoft.FSharp.Core.FSharpFunc<Torvatia.Aivika.Dynamics<System.Tuple<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>>, Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.Unit>> {
            
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Torvatia.Aivika.Process @this;
            
            public override Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.Unit> Invoke(Torvatia.Aivika.Dynamics<System.Tuple<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>> continuation) {
                return new Dynamics<Microsoft.FSharp.Core.Unit>(new ProcessPushContinuation(this.@this, continuation));
            }
        }
        
        [System.Serializable()]
        internal partial class ProcessPopContinuation : Microsoft.FSharp.Core.FSharpFunc<Torvatia.Aivika.Parameters, Microsoft.FSharp.Core.Unit> {
            
            /// <summary>
            /// The process whose stored continuation is popped.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Torvatia.Aivika.Process @this;
            
            /// <summary>
            /// The caller's continuation, resumed either at once or through e.DispatchD.
            /// </summary>
            public Torvatia.Aivika.Dynamics<System.Tuple<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>> Continuation;
            
            /// <summary>
            /// With nothing stored for the run, it continues the caller at once with unit.
            /// Otherwise it first passes the caller's success branch to e.DispatchD with SD.Time,
            /// and then runs the popped continuation directly. The popped process therefore runs
            /// now, while the caller resumes through the dispatch.
            /// </summary>
            public override Microsoft.FSharp.Core.Unit Invoke(Torvatia.Aivika.Parameters ps) {
                Torvatia.Aivika.Run run = ps.Run;
                Microsoft.FSharp.Core.FSharpOption<Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>>> popped = this.@this.pop(run);
                System.Tuple<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>> cont;
                // None (null) means no continuation was pushed for this run, so there is nothing
                // to resume.
                if ((popped == null)) {
                    cont = this.Continuation.Fun.Invoke(ps);
                    return cont.Item1.Invoke(null);
                }
                else {
                    // popped.Value is the success branch that ProcessPushContinuation stored.
                    Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>> resumed = popped.Value;
                    // UnzipFst keeps only the caller's success branch for the dispatch, as in the
                    // push step.
                    Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.Unit> dispatch = this.@this.e.DispatchD(SD.Time, Torvatia.Aivika.DynamicsModule.UnzipFst<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>(this.Continuation));
                    // The dispatch is built and run before the popped continuation, so the
                    // caller's resumption is handed over even if the resumed code never returns
                    // here.
                    dispatch.Fun.Invoke(ps);
                    // Evaluating the stored Dynamics with the current Parameters yields a
                    // unit-to-unit function, which is then called with unit (null).
                    return resumed.Fun.Invoke(ps).Invoke(null);
                }
            }
        }
        
        /// <summary>
        /// Wraps ProcessPopContinuation for binding in the DynamicsCont workflow.
        /// </summary>
        [System.Serializable()]
        internal class ProcessPopDynamics : Microsoft.FSharp.Core.FSharpFunc<Torvatia.Aivika.Dynamics<System.Tuple<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>>, Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.Unit>> {
            
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Torvatia.Aivika.Process @this;
            
            public override Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.Unit> Invoke(Torvatia.Aivika.Dynamics<System.Tuple<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>> continuation) {
                return new Dynamics<Microsoft.FSharp.Core.Unit>(new ProcessPopContinuation(this.@this, continuation));
            }
        }
        
        /// <summary>
        /// Builds a hold step that passes the stored Time, wrapped by SD.Eta, to e.DispatchD
        /// together with the success half of the continuation. The caller does not continue inline;
        /// it continues only through that dispatch.
        /// </summary>
        [System.Serializable()]
        internal class ProcessDelayDispatch : Microsoft.FSharp.Core.FSharpFunc<Torvatia.Aivika.Dynamics<System.Tuple<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>>, Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.Unit>> {
            
            public Torvatia.Aivika.Process Process;
            
            /// <summary>
            /// A fixed time captured when the closure is built, not a time taken from the
            /// Parameters.
            /// </summary>
            public double Time;
            
            internal ProcessDelayDispatch(Torvatia.Aivika.Process process, double time) {
                this.Process = process;
                this.Time = time;
            }
            
            /// <summary>
            /// The error half of the continuation is dropped by UnzipFst, so the dispatched
            /// resumption only ever takes the success path.
            /// </summary>
            public override Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.Unit> Invoke(Torvatia.Aivika.Dynamics<System.Tuple<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>> continuation) {
                return this.Process.e.DispatchD(SD.Eta<double>(this.Time), Torvatia.Aivika.DynamicsModule.UnzipFst<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>(continuation));
            }
        }
        
        /// <summary>
        /// Final step of the activate chain; it ends the workflow with unit.
        /// </summary>
        [System.Serializable()]
        internal class ReturnUnitContinuation : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Torvatia.Aivika.DynamicsCont<Microsoft.FSharp.Core.Unit>> {
            
            internal ReturnUnitContinuation() {
            }
            
            public override Torvatia.Aivika.DynamicsCont<Microsoft.FSharp.Core.Unit> Invoke(Microsoft.FSharp.Core.Unit unitVar) {
                return Torvatia.Aivika.DynamicsContWorkflow.dynamicscont.Return<Microsoft.FSharp.Core.Unit>(null);
            }
        }
        
        /// <summary>
        /// Runs Process.Activate and then ends with unit through ReturnUnitContinuation.
        /// </summary>
        [System.Serializable()]
        internal class ProcessActivateContinuation : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Torvatia.Aivika.DynamicsCont<Microsoft.FSharp.Core.Unit>> {
            
            public Torvatia.Aivika.Process Process;
            
            internal ProcessActivateContinuation(Torvatia.Aivika.Process process) {
                this.Process = process;
            }
            
            public override Torvatia.Aivika.DynamicsCont<Microsoft.FSharp.Core.Unit> Invoke(Microsoft.FSharp.Core.Unit unitVar) {
                // Bind runs Activate first and calls ReturnUnitContinuation only once Activate's
                // continuation is reached.
                return Torvatia.Aivika.DynamicsContWorkflow.dynamicscont.Bind<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>(this.Process.Activate, new ReturnUnitContinuation());
            }
        }
        
        /// <summary>
        /// Holds the process until Time and then activates it: ProcessDelayDispatch goes first, and
        /// ProcessActivateContinuation is bound after it. Activation therefore happens only once
        /// the dispatched resumption runs, not when the hold starts.
        /// </summary>
        [System.Serializable()]
        internal class ProcessHoldContinuation : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Torvatia.Aivika.DynamicsCont<Microsoft.FSharp.Core.Unit>> {
            
            public Torvatia.Aivika.Process Process;
            
            public double Time;
            
            internal ProcessHoldContinuation(Torvatia.Aivika.Process process, double time) {
                this.Process = process;
                this.Time = time;
            }
            
            public override Torvatia.Aivika.DynamicsCont<Microsoft.FSharp.Core.Unit> Invoke(Microsoft.FSharp.Core.Unit unitVar) {
                // Swapping the two bound steps would activate the process before the hold instead
                // of after it.
                return Torvatia.Aivika.DynamicsContWorkflow.dynamicscont.Bind<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>(new Torvatia.Aivika.DynamicsCont<Microsoft.FSharp.Core.Unit>(new ProcessDelayDispatch(this.Process, this.Time)), new ProcessActivateContinuation(this.Process));
            }
        }
        
        /// <summary>
        /// Ignores its unit argument and returns unit.
        /// </summary>
        [System.Serializable()]
        internal class UnitIdentity : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit> {
            
            internal UnitIdentity() {
            }
            
            public override Microsoft.FSharp.Core.Unit Invoke(Microsoft.FSharp.Core.Unit unitVar0) {
                return null;
            }
        }
        
        /// <summary>
        /// Same as ProcessDelayDispatch except that the time is a Dynamics&lt;double&gt;, passed
        /// unchanged to e.DispatchD rather than a fixed number.
        /// </summary>
        [System.Serializable()]
        internal class ProcessHoldDynamicDispatch : Microsoft.FSharp.Core.FSharpFunc<Torvatia.Aivika.Dynamics<System.Tuple<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>>, Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.Unit>> {
            
            public Torvatia.Aivika.Process Process;
            
            /// <summary>
            /// Evaluated only when the dispatch runs, so it can depend on the Parameters at that
            /// moment.
            /// </summary>
            public Torvatia.Aivika.Dynamics<double> TimeDynamics;
            
            internal ProcessHoldDynamicDispatch(Torvatia.Aivika.Process process, Torvatia.Aivika.Dynamics<double> timeDynamics) {
                this.Process = process;
                this.TimeDynamics = timeDynamics;
            }
            
            public override Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.Unit> Invoke(Torvatia.Aivika.Dynamics<System.Tuple<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>> continuation) {
                // Only the success half of the continuation goes to the dispatch.
                return this.Process.e.DispatchD(this.TimeDynamics, Torvatia.Aivika.DynamicsModule.UnzipFst<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>(continuation));
            }
        }
        
        /// <summary>
        /// Ends the dynamic-time hold chain with unit; it behaves the same as
        /// ReturnUnitContinuation.
        /// </summary>
        [System.Serializable()]
        internal class ReturnUnitContinuationAlt : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Torvatia.Aivika.DynamicsCont<Microsoft.FSharp.Core.Unit>> {
            
            internal ReturnUnitContinuationAlt() {
            }
            
            public override Torvatia.Aivika.DynamicsCont<Microsoft.FSharp.Core.Unit> Invoke(Microsoft.FSharp.Core.Unit unitVar) {
                return Torvatia.Aivika.DynamicsContWorkflow.dynamicscont.Return<Microsoft.FSharp.Core.Unit>(null);
            }
        }
        
        /// <summary>
        /// Runs Process.Activate and then returns unit through ReturnUnitContinuationAlt.
        /// </summary>
        [System.Serializable()]
        internal class ProcessActivateThenReturn : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Torvatia.Aivika.DynamicsCont<Microsoft.FSharp.Core.Unit>> {
            
            public Torvatia.Aivika.Process Process;
            
            internal ProcessActivateThenReturn(Torvatia.Aivika.Process process) {
                this.Process = process;
            }
            
            public override Torvatia.Aivika.DynamicsCont<Microsoft.FSharp.Core.Unit> Invoke(Microsoft.FSharp.Core.Unit unitVar) {
                return Torvatia.Aivika.DynamicsContWorkflow.dynamicscont.Bind<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>(this.Process.Activate, new ReturnUnitContinuationAlt());
            }
        }
        
        /// <summary>
        /// Holds until the time given by TimeDynamics and then activates the process, binding
        /// ProcessHoldDynamicDispatch before ProcessActivateThenReturn.
        /// </summary>
        [System.Serializable()]
        internal class ProcessHoldDynamicContinuation : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Torvatia.Aivika.DynamicsCont<Microsoft.FSharp.Core.Unit>> {
            
            public Torvatia.Aivika.Process Process;
            
            public Torvatia.Aivika.Dynamics<double> TimeDynamics;
            
            internal ProcessHoldDynamicContinuation(Torvatia.Aivika.Process process, Torvatia.Aivika.Dynamics<double> timeDynamics) {
                this.Process = process;
                this.TimeDynamics = timeDynamics;
            }
            
            public override Torvatia.Aivika.DynamicsCont<Microsoft.FSharp.Core.Unit> Invoke(Microsoft.FSharp.Core.Unit unitVar) {
                // As with the fixed-time hold, activation is the bound second step and runs only
                // after the dispatched resumption.
                return Torvatia.Aivika.DynamicsContWorkflow.dynamicscont.Bind<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>(new Torvatia.Aivika.DynamicsCont<Microsoft.FSharp.Core.Unit>(new ProcessHoldDynamicDispatch(this.Process, this.TimeDynamics)), new ProcessActivateThenReturn(this.Process));
            }
        }
        
        /// <summary>
        /// Ignores its unit argument and returns unit.
        /// </summary>
        [System.Serializable()]
        internal class UnitIdentityAlt : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit> {
            
            internal UnitIdentityAlt() {
            }
            
            public override Microsoft.FSharp.Core.Unit Invoke(Microsoft.FSharp.Core.Unit unitVar0) {
                return null;
            }
        }
        
        /// <summary>
        /// Dispatches the success half of the continuation at the sum of the fixed Time and
        /// SD.Time. For example, if SD.Time yields 10.0 and Time is 2.5, the value passed to
        /// e.DispatchD evaluates to 12.5.
        /// </summary>
        [System.Serializable()]
        internal class ProcessHoldRelativeDispatch : Microsoft.FSharp.Core.FSharpFunc<Torvatia.Aivika.Dynamics<System.Tuple<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>>, Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.Unit>> {
            
            public Torvatia.Aivika.Process Process;
            
            /// <summary>
            /// An offset added to SD.Time, not a fixed time like the field of ProcessDelayDispatch.
            /// </summary>
            public double Time;
            
            internal ProcessHoldRelativeDispatch(Torvatia.Aivika.Process process, double time) {
                this.Process = process;
                this.Time = time;
            }
            
            public override Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.Unit> Invoke(Torvatia.Aivika.Dynamics<System.Tuple<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>> continuation) {
                // op_Addition combines a double with a Dynamics<double>, so the sum stays a
                // Dynamics and is evaluated later, not when this closure runs.
                return this.Process.e.DispatchD(Dynamics<double>.op_Addition(this.Time, SD.Time), Torvatia.Aivika.DynamicsModule.UnzipFst<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>(continuation));
            }
        }
        
        /// <summary>
        /// Like ProcessHoldRelativeDispatch but with the offset itself a Dynamics&lt;double&gt;;
        /// the sum of TimeDynamics and SD.Time is what e.DispatchD receives.
        /// </summary>
        [System.Serializable()]
        internal class ProcessHoldRelativeDynamicDispatch : Microsoft.FSharp.Core.FSharpFunc<Torvatia.Aivika.Dynamics<System.Tuple<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>>, Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.Unit>> {
            
            public Torvatia.Aivika.Process Process;
            
            public Torvatia.Aivika.Dynamics<double> TimeDynamics;
            
            internal ProcessHoldRelativeDynamicDispatch(Torvatia.Aivika.Process process, Torvatia.Aivika.Dynamics<double> timeDynamics) {
                this.Process = process;
                this.TimeDynamics = timeDynamics;
            }
            
            public override Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.Unit> Invoke(Torvatia.Aivika.Dynamics<System.Tuple<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>> continuation) {
                // Both operands are Dynamics, so the offset and SD.Time are read from the same
                // Parameters when the sum is evaluated.
                return this.Process.e.DispatchD(Dynamics<double>.op_Addition(this.TimeDynamics, SD.Time), Torvatia.Aivika.DynamicsModule.UnzipFst<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>(continuation));
            }
        }
        
        [System.Serializable()]
        internal partial class ResourceCountRequest : Microsoft.FSharp.Core.FSharpFunc<Torvatia.Aivika.Parameters, Microsoft.FSharp.Core.Unit> {
            
            /// <summary>
            /// The resource whose per-run count is read.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Torvatia.Aivika.Resource @this;
            
            /// <summary>
            /// The fallback value reported when the run has no stored count.
            /// </summary>
            public int number;
            
            /// <summary>
            /// Continuation whose success function receives the count as an int.
            /// </summary>
            public Torvatia.Aivika.Dynamics<System.Tuple<Microsoft.FSharp.Core.FSharpFunc<int, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>> Continuation;
            
            /// <summary>
            /// Reports the run's count to the continuation without changing it: the stored count if
            /// ReserveResourceUnit or a later release set one, and otherwise number. For example,
            /// with number = 3, an unreserved run reads 3 and a freshly reserved run reads 2.
            /// </summary>
            public override Microsoft.FSharp.Core.Unit Invoke(Torvatia.Aivika.Parameters ps) {
                Torvatia.Aivika.Run run = ps.Run;
                long runId = run.Id;
                Microsoft.FSharp.Core.FSharpRef<int> count;
                System.Tuple<Microsoft.FSharp.Core.FSharpFunc<int, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>> cont;
                // The count map is read here without taking its lock; only the helpers that write
                // the map lock it.
                if (M.ContainsKey<long, Microsoft.FSharp.Core.FSharpRef<int>>(runId, this.@this.dict.contents)) {
                    count = M.Find<long, Microsoft.FSharp.Core.FSharpRef<int>>(runId, this.@this.dict.contents);
                    cont = this.Continuation.Fun.Invoke(ps);
                    // count.contents is read at this moment; a later release changes the same ref,
                    // not this value.
                    return cont.Item1.Invoke(count.contents);
                }
                else {
                    cont = this.Continuation.Fun.Invoke(ps);
                    // The else branch falls back to the captured number, which ReserveResourceUnit
                    // would otherwise have lowered by one.
                    return cont.Item1.Invoke(number);
                }
            }
        }
        
        /// <summary>
        /// Wraps ResourceCountRequest, passing on the fallback number and the continuation.
        /// </summary>
        [System.Serializable()]
        internal class ResourceCountDynamics : Microsoft.FSharp.Core.FSharpFunc<Torvatia.Aivika.Dynamics<System.Tuple<Microsoft.FSharp.Core.FSharpFunc<int, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>>, Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.Unit>> {
            
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Torvatia.Aivika.Resource @this;
            
            /// <summary>
            /// Fallback count handed on to each ResourceCountRequest this creates.
            /// </summary>
            public int number;
            
            public override Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.Unit> Invoke(Torvatia.Aivika.Dynamics<System.Tuple<Microsoft.FSharp.Core.FSharpFunc<int, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>> continuation) {
                return new Dynamics<Microsoft.FSharp.Core.Unit>(new ResourceCountRequest(this.@this, this.number, continuation));
            }
        }
        
        /// <summary>
        /// Wraps a ResourceRequestClosure that captures the resource, number and continuation, so a
        /// request can be bound like the other steps.
        /// </summary>
        [System.Serializable()]
        internal class ResourceRequestDynamics : Microsoft.FSharp.Core.FSharpFunc<Torvatia.Aivika.Dynamics<System.Tuple<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>>, Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.Unit>> {
            
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Torvatia.Aivika.Resource @this;
            
            /// <summary>
            /// Passed unchanged to the ResourceRequestClosure.
            /// </summary>
            public int number;
            
            public override Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.Unit> Invoke(Torvatia.Aivika.Dynamics<System.Tuple<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>> continuation) {
                return new Dynamics<Microsoft.FSharp.Core.Unit>(new ResourceRequestClosure(this.@this, this.number, continuation));
            }
        }
        
        /// <summary>
        /// Throws an Exception carrying the formatted message; the release step uses it when the
        /// run has no count.
        /// </summary>
        [System.Serializable()]
        internal class ThrowVariableNotRequested : Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit> {
            
            internal ThrowVariableNotRequested() {
            }
            
            public override Microsoft.FSharp.Core.Unit Invoke(string message) {
                // Throwing here means the formatting call never returns a value to its caller.
                throw new System.Exception(message);
            }
        }
        
        [System.Serializable()]
        internal partial class ResourceReleaseContinuation : Microsoft.FSharp.Core.FSharpFunc<Torvatia.Aivika.Parameters, Microsoft.FSharp.Core.Unit> {
            
            /// <summary>
            /// The resource whose count and waiting list this release updates.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Torvatia.Aivika.Resource @this;
            
            /// <summary>
            /// The releasing caller's continuation, resumed inline after any waiter has been handed
            /// over.
            /// </summary>
            public Torvatia.Aivika.Dynamics<System.Tuple<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>> Continuation;
            
            /// <summary>
            /// Returns one unit for the run. The count is raised by one. If a waiter is in the
            /// run's list, the first one is taken, the unit goes straight to it and the count drops
            /// again. Trace: count 0 with waiters [k1, k2] gives 1, then k1 is removed and the
            /// count is 0 again with k2 left. Count 0 with no waiters ends at 1. A run with no
            /// count throws before anything is dispatched.
            /// </summary>
            public override Microsoft.FSharp.Core.Unit Invoke(Torvatia.Aivika.Parameters ps) {
                Torvatia.Aivika.Run run = ps.Run;
                // Holds the waiter picked under the count checks; it is empty unless a waiter was
                // taken.
                Microsoft.FSharp.Core.FSharpRef<Microsoft.FSharp.Core.FSharpOption<Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>>>> next = new Microsoft.FSharp.Core.FSharpRef<Microsoft.FSharp.Core.FSharpOption<Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>>>>(null);
                long runId = run.Id;
                Microsoft.FSharp.Core.FSharpRef<int> count;
                LinkedList<Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>>> waiting;
                Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>> resumed;
                if (M.ContainsKey<long, Microsoft.FSharp.Core.FSharpRef<int>>(runId, this.@this.dict.contents)) {
                    count = M.Find<long, Microsoft.FSharp.Core.FSharpRef<int>>(runId, this.@this.dict.contents);
                    // The unit is counted back first; if no waiter takes it, this increment is the
                    // whole effect of the release.
                    count.contents = (count.contents + 1);
                    // A run with a count but no waiting list, or an empty list, keeps the raised
                    // count.
                    if (M.ContainsKey<long, LinkedList<Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>>>>(runId, this.@this.dictQueues.contents)) {
                        waiting = M.Find<long, LinkedList<Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>>>>(runId, this.@this.dictQueues.contents);
                        if ((waiting.Count > 0)) {
                            // First-in, first-out: the oldest waiter at the head of the list is
                            // resumed, and the later ones keep their places.
                            resumed = waiting.First.Value;
                            waiting.RemoveFirst();
                            // The unit handed to the waiter is taken off the count again, so the
                            // release leaves the count where it was before.
                            count.contents = (count.contents - 1);
                            next.contents = Microsoft.FSharp.Core.FSharpOption<Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>>>.Some(resumed);
                        }
                    }
                }
                else {
                    // The formatted message is passed to ThrowVariableNotRequested, which throws,
                    // so the code after this branch runs only for runs that have a count.
                    C.PrintFormatToStringThen<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>(new ThrowVariableNotRequested(), new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit, string, Microsoft.FSharp.Core.Unit>("The variable was not requested"));
                }
                Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.Unit> dispatch;
                // The chosen waiter is passed to e.DispatchD with SD.Time, not run inline, and
                // this happens before the releasing caller continues.
                if ((next.contents != null)) {
                    resumed = next.contents.Value;
                    dispatch = this.@this.e.DispatchD(SD.Time, resumed);
                    dispatch.Fun.Invoke(ps);
                }
                // The releasing caller always continues inline with unit, whether or not a waiter
                // was resumed.
                System.Tuple<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>> cont = this.Continuation.Fun.Invoke(ps);
                return cont.Item1.Invoke(null);
            }
        }
        
        /// <summary>
        /// Wraps ResourceReleaseContinuation for binding in the DynamicsCont workflow.
        /// </summary>
        [System.Serializable()]
        internal class ResourceReleaseDynamics : Microsoft.FSharp.Core.FSharpFunc<Torvatia.Aivika.Dynamics<System.Tuple<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>>, Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.Unit>> {
            
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Torvatia.Aivika.Resource @this;
            
            public override Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.Unit> Invoke(Torvatia.Aivika.Dynamics<System.Tuple<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>> continuation) {
                return new Dynamics<Microsoft.FSharp.Core.Unit>(new ResourceReleaseContinuation(this.@this, continuation));
            }
        }
        
        /// <summary>
        /// Reads a history variable as a step function: the value at time t is the last value set
        /// at or before t. Trace with times [0, 5, 10] and values [a, b, c]: time 12 returns c by
        /// the fast path, time 5 finds index 1 and returns b, and time 7 gets ~2 from BinarySearch,
        /// so ~index - 1 = 1 returns b.
        /// </summary>
        [System.Serializable()]
        internal class VarValueLookup<T> : Microsoft.FSharp.Core.FSharpFunc<Torvatia.Aivika.Parameters, T> {
            
            /// <summary>
            /// The variable whose per-run history is read.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Torvatia.Aivika.Var<T> @this;
            
            public override T Invoke(Torvatia.Aivika.Parameters ps) {
                double time = ps.Time;
                // me is run before find, with the same Parameters.
                Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.Unit> init = this.@this.me;
                init.Fun.Invoke(ps);
                // Item1 holds the ascending times and Item2 the values at the same indices.
                System.Tuple<System.Collections.Generic.List<double>, System.Collections.Generic.List<T>> history = this.@this.find(ps);
                System.Collections.Generic.List<T> values = history.Item2;
                List<double> times = history.Item1;
                // The lists must be non-empty; with zero entries last is -1 and indexing times
                // throws ArgumentOutOfRangeException.
                int last = times.Count - 1;
                double lastTime = times[last];
                // Times at or after the latest entry skip the binary search and return the newest
                // value, which covers reads at the current time.
                if ((lastTime <= time)) {
                    return values[last];
                }
                else {
                    // BinarySearch needs times in ascending order, which VarSetValue keeps. An
                    // exact match gives its index; otherwise it gives the bitwise complement of
                    // the first larger entry's index.
                    int index = times.BinarySearch(time);
                    if ((index >= 0)) {
                        return values[index];
                    }
                    else {
                        // ~index is the first time later than the request, so one before it is the
                        // last time at or before it. A request earlier than times[0] gives ~index
                        // = 0, so the index is -1 and the List indexer throws.
                        return values[(~index - 1)];
                    }
                }
            }
        }
        
        /// <summary>
        /// Throws an Exception with the formatted message for a write dated before the last stored
        /// time.
        /// </summary>
        [System.Serializable()]
        internal class ThrowCannotUpdatePast : Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit> {
            
            internal ThrowCannotUpdatePast() {
            }
            
            public override Microsoft.FSharp.Core.Unit Invoke(string message) {
                throw new System.Exception(message);
            }
        }
        
        /// <summary>
        /// Writes a value into the run's history at the current time, keeping times in ascending
        /// order. With times [0, 5]: a write at 5 replaces the value at index 1, a write at 7
        /// appends and gives [0, 5, 7], and a write at 3 throws.
        /// </summary>
        [System.Serializable()]
        internal class VarSetValue<T0> : Microsoft.FSharp.Core.FSharpFunc<Torvatia.Aivika.Parameters, Microsoft.FSharp.Core.Unit> {
            
            public Torvatia.Aivika.Var<T0> Variable;
            
            /// <summary>
            /// The value to store, captured when the closure is built and written at whatever time
            /// the step runs.
            /// </summary>
            public T0 Value;
            
            internal VarSetValue(Torvatia.Aivika.Var<T0> variable, T0 value) {
                this.Variable = variable;
                this.Value = value;
            }
            
            public override Microsoft.FSharp.Core.Unit Invoke(Torvatia.Aivika.Parameters ps) {
                double time = ps.Time;
                Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.Unit> init = this.Variable.me;
                // me runs before find, as in VarValueLookup.
                init.Fun.Invoke(ps);
                System.Tuple<System.Collections.Generic.List<double>, System.Collections.Generic.List<T0>> history = this.Variable.find(ps);
                System.Collections.Generic.List<T0> values = history.Item2;
                List<double> times = history.Item1;
                // As in the lookup, empty lists make last -1 and the index throws.
                int last = times.Count - 1;
                // Writes earlier than the newest entry are refused, which keeps BinarySearch in
                // VarValueLookup valid.
                if ((time < times[last])) {
                    return C.PrintFormatToStringThen<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>(new ThrowCannotUpdatePast(), new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit, string, Microsoft.FSharp.Core.Unit>("Cannot update the past data"));
                }
                else {
                    // A second write at the same time overwrites rather than adding a duplicate
                    // time, so times stay strictly increasing.
                    if ((time == times[last])) {
                        values[last] = this.Value;
                        return null;
                    }
                    else {
                        // Both lists grow together so that the indices keep lining up.
                        times.Add(time);
                        values.Add(this.Value);
                        return null;
                    }
                }
            }
        }
        
        /// <summary>
        /// Throws an Exception with the formatted message for a read dated before the stored time.
        /// </summary>
        [System.Serializable()]
        internal class ThrowCannotRequestPast : Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit> {
            
            internal ThrowCannotRequestPast() {
            }
            
            public override Microsoft.FSharp.Core.Unit Invoke(string message) {
                throw new System.Exception(message);
            }
        }
        
        /// <summary>
        /// Returns the single stored value of a variable that keeps only its latest (time, value)
        /// pair. Any request at or after the stored time gets that value, whatever the gap; a
        /// request at an earlier time throws, because no older value exists to return.
        /// </summary>
        [System.Serializable()]
        internal class MemorylessVarReadValue<T> : Microsoft.FSharp.Core.FSharpFunc<Torvatia.Aivika.Parameters, T> {
            
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Torvatia.Aivika.MemorylessVar<T> @this;
            
            public override T Invoke(Torvatia.Aivika.Parameters ps) {
                double time = ps.Time;
                // me runs before find with the same Parameters.
                Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.Unit> init = this.@this.me;
                init.Fun.Invoke(ps);
                // find returns the run's ref cell; its contents are the pair last written by
                // MemorylessVarSetValue.
                Microsoft.FSharp.Core.FSharpRef<System.Tuple<double, T>> cell = this.@this.find(ps);
                System.Tuple<double, T> current = cell.contents;
                double storedTime = current.Item1;
                T storedValue = current.Item2;
                if ((time < storedTime)) {
                    // The throw closure raises, so the return below is reached only when time is
                    // not earlier than storedTime.
                    C.PrintFormatToStringThen<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>(new ThrowCannotRequestPast(), new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit, string, Microsoft.FSharp.Core.Unit>("Cannot request the past data"));
                }
                return storedValue;
            }
        }
        
        /// <summary>
        /// Throws an Exception with the formatted message for a write dated before the stored time.
        /// </summary>
        [System.Serializable()]
        internal class ThrowCannotUpdatePastMemoryless : Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit> {
            
            internal ThrowCannotUpdatePastMemoryless() {
            }
            
            public override Microsoft.FSharp.Core.Unit Invoke(string message) {
                throw new System.Exception(message);
            }
        }
        
        /// <summary>
        /// Replaces the run's (time, value) pair with the current time and the captured value. With
        /// a stored (5, x): a write at 5 gives (5, v), a write at 7 gives (7, v), and a write at 3
        /// throws. The older pair is not kept anywhere.
        /// </summary>
        [System.Serializable()]
        internal class MemorylessVarSetValue<T0> : Microsoft.FSharp.Core.FSharpFunc<Torvatia.Aivika.Parameters, Microsoft.FSharp.Core.Unit> {
            
            public Torvatia.Aivika.MemorylessVar<T0> Variable;
            
            public T0 Value;
            
            internal MemorylessVarSetValue(Torvatia.Aivika.MemorylessVar<T0> variable, T0 value) {
                this.Variable = variable;
                this.Value = value;
            }
            
            public override Microsoft.FSharp.Core.Unit Invoke(Torvatia.Aivika.Parameters ps) {
                double time = ps.Time;
                Torvatia.Aivika.Dynamics<Microsoft.FSharp.Core.Unit> init = this.Variable.me;
                init.Fun.Invoke(ps);
                // The update goes into this ref cell, so the map entry itself is not rewritten.
                Microsoft.FSharp.Core.FSharpRef<System.Tuple<double, T0>> cell = this.Variable.find(ps);
                System.Tuple<double, T0> current = cell.contents;
                double storedTime = current.Item1;
                // Equal times pass this check, so repeated writes at one time overwrite the value.
                if ((time < storedTime)) {
                    return C.PrintFormatToStringThen<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>(new ThrowCannotUpdatePastMemoryless(), new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit, string, Microsoft.FSharp.Core.Unit>("Cannot update the past data"));
                }
                else {
                    // A new tuple is built because System.Tuple is immutable; the time is stored
                    // with the value so that later reads and writes can be checked against it.
                    cell.contents = new System.Tuple<double, T0>(time, this.Value);
                    return null;
                }
            }
        }
        
        /// <summary>
        /// Throws an Exception carrying the given message.
        /// </summary>
        [System.Serializable()]
        internal class ThrowStringError : Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit> {
            
            internal ThrowStringError() {
            }
            
            public override Microsoft.FSharp.Core.Unit Invoke(string message) {
                throw new System.Exception(message);
            }
        }
        
        /// <summary>
        /// Throws an Exception carrying the given message.
        /// </summary>
        [System.Serializable()]
        internal class ThrowStringFailure : Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit> {
            
            internal ThrowStringFailure() {
            }
            
            public override Microsoft.FSharp.Core.Unit Invoke(string message) {
                throw new System.Exception(message);
            }
        }
        
        [System.Serializable()]
        internal partial class ResourceRequestClosure : Microsoft.FSharp.Core.FSharpFunc<Torvatia.Aivika.Parameters, Microsoft.FSharp.Core.Unit> {
            
            /// <summary>
            /// The resource being requested, captured by ResourceRequestDynamics.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Torvatia.Aivika.Resource @this;
            
            /// <summary>
            /// The number passed on from ResourceRequestDynamics.
            /// </summary>
            public int number;
            
            /// <summary>
            /// Continuation with a unit success branch, captured when ResourceRequestDynamics
            /// builds this closure.
            /// </summary>
            public Torvatia.Aivika.Dynamics<System.Tuple<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<System.Exception, Microsoft.FSharp.Core.Unit>>> Continuation;
        }
    }
}
