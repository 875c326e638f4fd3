/*
 * Keeps a queue of continuations ordered by event time for each run and processes it up to a
 * requested time. DispatchD adds an entry through a closure that makes the run's queue on first
 * use. call takes the due entries in key order, checks each against the last processed time, and
 * invokes it at its own time.
 */
namespace Torvatia.Aivika
{
    using AgentSupport;
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Core;
    using System;
    using C = Microsoft.FSharp.Core.PrintfModule;

    /// <summary>
    /// Items keyed by time: the smallest key first, and equal keys in the order they were added.
    /// </summary>
    public class PriorityQueue<T>
    {
        /// <summary>
        /// Keys compare by time and then by insertion number. So Enqueue(1, a), Enqueue(0.5, b),
        /// Enqueue(1, c) come out in the order b, a, c.
        /// </summary>
        private readonly System.Collections.Generic.PriorityQueue<T, ValueTuple<double, long>> queue = new System.Collections.Generic.PriorityQueue<T, ValueTuple<double, long>>();
        private long sequence;

        public void Enqueue(double key, T item)
        {
            this.queue.Enqueue(item, ValueTuple.Create(key, this.sequence++));
        }

        public int Count
        {
            get { return this.queue.Count; }
        }

        public double FrontKey
        {
            // On an empty queue TryPeek fails and the key stays default, giving 0; call checks
            // Count first.
            get
            {
                T item;
                ValueTuple<double, long> key;
                this.queue.TryPeek(out item, out key);
                return key.Item1;
            }
        }

        public T Front
        {
            // Throws when the queue is empty.
            get { return this.queue.Peek(); }
        }

        public void Dequeue()
        {
            this.queue.Dequeue();
        }
    }

    /// <summary>
    /// The event queue of a model, one queue per run.
    /// </summary>
    public class Env
    {
        internal FSharpRef<FSharpMap<long, Tuple<FSharpRef<int>, FSharpRef<FSharpOption<double>>, PriorityQueue<Dynamics<FSharpFunc<Unit, Unit>>>>>> dict =
            new FSharpRef<FSharpMap<long, Tuple<FSharpRef<int>, FSharpRef<FSharpOption<double>>, PriorityQueue<Dynamics<FSharpFunc<Unit, Unit>>>>>>(MapModule.Empty<long, Tuple<FSharpRef<int>, FSharpRef<FSharpOption<double>>, PriorityQueue<Dynamics<FSharpFunc<Unit, Unit>>>>>());

        /// <summary>
        /// Puts k into the run's queue at the time evaluated now.
        /// </summary>
        public Dynamics<Unit> DispatchD(Dynamics<double> time, Dynamics<FSharpFunc<Unit, Unit>> k)
        {
            return new Dynamics<Unit>(new SimulationClosures.EnvTimedDispatch(this, time, k));
        }

        /// <summary>
        /// Processes the run's events that are due at the current time.
        /// </summary>
        public Dynamics<Unit> Run
        {
            get { return new Dynamics<Unit>(new SimulationClosures.ReentrantCallGuard { @this = this }); }
        }

        internal void call(Run run, Specs specs, FSharpRef<FSharpOption<double>> lastTime, double time, PriorityQueue<Dynamics<FSharpFunc<Unit, Unit>>> queue)
        {
            // Count and key are read again on each pass, so events that a handler dispatches at or
            // before time are processed in this same call. With keys 1, 2 and 5 and a time of 3,
            // the loop runs twice.
            while (queue.Count > 0 && queue.FrontKey <= time)
            {
                double t = queue.FrontKey;
                Dynamics<FSharpFunc<Unit, Unit>> k = queue.Front;
                // The entry is removed before it runs, so a handler's own dispatches never find it
                // still at the front.
                queue.Dequeue();
                // Relies on the last time having a value, which it gets when the run's queue is
                // made.
                if (t < lastTime.contents.Value)
                {
                    C.PrintFormatToStringThen<Unit, Unit>(new SimulationClosures.ThrowStringError(), new PrintfFormat<Unit, Unit, string, Unit>("The event is earlier than the last processed time"));
                }
                lastTime.contents = FSharpOption<double>.Some(t);
                // The event sees its own time t, not the requested time.
                k.Fun.Invoke(new Parameters(run, specs, t)).Invoke(null);
            }
        }
    }
}
