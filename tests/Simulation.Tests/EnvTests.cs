/*
 * These tests cover the Env event queue. Most tests go through RunModel, which calls env.Run at
 * each point and then logs "p@time". Events are queued with Event, which logs "label@time" when
 * the event runs and then calls an optional callback. The tests check time ordering, events added
 * at the current time, per-run queue cleanup, rejection of past times, and recovery after a thrown
 * exception.
 */
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Core;
using Torvatia.Aivika;
using Xunit;
using static Simulation.Tests.H;

namespace Simulation.Tests
{
    public class EnvTests
    {
        /// <summary>
        /// Dispatches, at ps, an event at time that logs its label and time, then does more.
        /// </summary>
        private static void Event(Env env, Parameters ps, double time, List<string> log, string label, Action<Parameters> more = null)
        {
            // The dispatch is invoked at ps straight away. That call only queues the event; its
            // body runs later, when env.Run reaches its time.
            env.DispatchD(SD.Eta(time), Dyn(p => Fn<Unit, Unit>(_ =>
            {
                // p is the event's own Parameters, so the logged time is when the event ran, not
                // when it was queued.
                log.Add(label + "@" + p.Time);
                more?.Invoke(p);
                return null;
            }))).Fun.Invoke(ps);
        }

        [Fact]
        public void EventsRunInTimeOrderAtTheFirstPointTheyAreDue()
        {
            var env = new Env();
            var log = new List<string>();
            // The points are 0, 2 and 4. The events at 1 and 3 run while env.Run processes points
            // 2 and 4, before those points log "p@". The event at 3 queued before the one at 1
            // still runs after it. The two events at 3 keep their queuing order, e then f.
            RunModel(env, ps => { Event(env, ps, 3, log, "e"); Event(env, ps, 1, log, "e"); Event(env, ps, 3, log, "f"); }, new Specs(0, 4, 2), log);
            Assert.Equal(new[] { "p@0", "e@1", "p@2", "e@3", "f@3", "p@4" }, log);
        }

        [Fact]
        public void AnEventDispatchedAtItsOwnTimeRunsInTheSamePassWithoutNesting()
        {
            var env = new Env();
            var log = new List<string>();
            // Event a queues b at its own time and then calls env.Run again. The expected "a-end"
            // before "b@1" shows the inner call does not run b. b runs after a returns, still
            // before "p@1".
            RunModel(env, ps => Event(env, ps, 1, log, "a", p =>
            {
                Event(env, p, p.Time, log, "b");
                env.Run.Fun.Invoke(p);
                log.Add("a-end");
            }), new Specs(0, 2, 1), log);
            Assert.Equal(new[] { "p@0", "a@1", "a-end", "b@1", "p@1", "p@2" }, log);
        }

        [Fact]
        public void RunsKeepTheirOwnQueuesAndTheRunsEndRemovesThem()
        {
            var env = new Env();
            var log = new List<string>();
            RunModel(env, ps => { }, new Specs(0, 1, 1));
            // Checks the Env's per-run table, which should be empty after a run that queued
            // nothing.
            Assert.True(env.dict.contents.IsEmpty);
            // The event at 100 is past the stop time 1, so it never runs. Even so, the next assert
            // expects the table to be empty once the run ends.
            RunModel(env, ps => Event(env, ps, 100, log, "late"), new Specs(0, 1, 1));
            Assert.True(env.dict.contents.IsEmpty);
            RunModel(env, ps => Event(env, ps, 1, log, "e"), new Specs(0, 1, 1));
            Assert.Equal(new[] { "e@1" }, log);
        }

        [Fact]
        public void AnEventBeforeTheLastProcessedTimeFails()
        {
            var env = new Env();
            var log = new List<string>();
            // a, running at 2, queues b at 1, and the run fails with this message. Only "a@2" is
            // logged.
            var e = Assert.Throws<Exception>(() => RunModel(env, ps => Event(env, ps, 2, log, "a", p => Event(env, p, 1, log, "b")), new Specs(0, 3, 1)));
            Assert.Equal("The event is earlier than the last processed time", e.Message);
            Assert.Equal(new[] { "a@2" }, log);
        }

        [Fact]
        public void AfterACaughtThrowInAnEventLaterEventsStillRun()
        {
            var env = new Env();
            var log = new List<string>();
            // DynamicsModule.Run is called directly so that each point's computation can catch the
            // exception that env.Run lets through.
            DynamicsModule.Run(Dyn(ps =>
            {
                Event(env, ps, 1, log, "a", p => throw new InvalidOperationException("boom"));
                Event(env, ps, 2, log, "b");
                return Dyn<Unit>(p =>
                {
                    try { env.Run.Fun.Invoke(p); }
                    catch (InvalidOperationException e) { log.Add(e.Message); }
                    return null;
                });
            }), new Specs(0, 3, 1));
            // "boom" is caught at point 1, and b still runs at point 2.
            Assert.Equal(new[] { "a@1", "boom", "b@2" }, log);
        }
    }
}
