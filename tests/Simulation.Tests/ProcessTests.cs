/*
 * These tests cover Process holds, passivation and reactivation. Each process is started with Go
 * inside RunModel at time 0, and later steps resume when env.Run reaches their times.
 */
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Core;
using Torvatia.Aivika;
using Xunit;
using static Simulation.Tests.H;

namespace Simulation.Tests
{
    public class ProcessTests
    {
        [Fact]
        public void HoldsGoOnAtTheirTimes()
        {
            var env = new Env();
            var log = new List<string>();
            RunModel(env, ps =>
            {
                Go(new Process(env).Hold(1.5).Then(_ => Log(log, "h")), ps);
                Go(new Process(env).HoldD(SD.DT).Then(_ => Log(log, "hd")), ps);
                Go(new Process(env).HoldUntil(3).Then(_ => Log(log, "hu")), ps);
                Go(new Process(env).HoldUntilD(SD.StopTime).Then(_ => Log(log, "hud")), ps);
            }, new Specs(0, 4, 1));
            // The log follows the resume times, 1, 1.5, 3 and 4, not the order in which the
            // processes were started.
            Assert.Equal(new[] { "hd@1", "h@1.5", "hu@3", "hud@4" }, log);
        }

        [Fact]
        public void ReactivateResumesThePassiveProcessBeforeTheCaller()
        {
            var env = new Env();
            var log = new List<string>();
            var a = new Process(env);
            var b = new Process(env);
            RunModel(env, ps =>
            {
                // This process is not passive, so Reactivate lets it go on at once; that is why
                // "c@0" is logged.
                Go(new Process(env).Reactivate.Then(_ => Log(log, "c")), ps);
                Go(a.Passivate.Then(_ => Log(log, "a")), ps);
                // b holds until 2, sees that a is passive and reactivates it. The expected "a@2"
                // before "b@2" shows that a resumes before b's next step. Afterwards a is no
                // longer passive.
                Go(b.Hold(2)
                    .Then(_ => a.IsPassive).Then(p => { log.Add("passive=" + p); return a.Reactivate; })
                    .Then(_ => Log(log, "b"))
                    .Then(_ => a.IsPassive).Then(p => { log.Add("passive=" + p); return Ret<Unit>(null); }), ps);
            }, new Specs(0, 3, 1));
            Assert.Equal(new[] { "c@0", "passive=True", "a@2", "b@2", "passive=False" }, log);
        }

        [Fact]
        public void PassivatingTwiceAndHoldingIntoThePastFail()
        {
            var env = new Env();
            var p = new Process(env);
            // The same process is passivated twice in one run, and the second passivation fails.
            var e1 = Assert.Throws<Exception>(() => RunModel(env, ps => { Go(p.Passivate, ps); Go(p.Passivate, ps); }, new Specs(0, 1, 1)));
            Assert.Equal("The process is already passive", e1.Message);
            // The same env and process are reused. After holding until 2, a hold until time 1 is
            // in the past, and the Env rejects it.
            var e2 = Assert.Throws<Exception>(() => RunModel(env, ps => Go(p.Hold(2).Then(_ => p.HoldUntil(1)), ps), new Specs(0, 3, 1)));
            Assert.Equal("The event is earlier than the last processed time", e2.Message);
        }
    }
}
