/*
 * These tests cover Resource unit counting and its first-come order for waiters. A further test
 * runs many overlapping runs of one model on two threads, checking that a shared Env, Resource and
 * Var keep each run's state apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.FSharp.Core;
using Torvatia.Aivika;
using Xunit;
using static Simulation.Tests.H;

namespace Simulation.Tests
{
    public class ResourceTests
    {
        private static DynamicsCont<Unit> LogCount(Resource r, List<string> log)
        {
            return r.Count.Then(n => { log.Add("count=" + n); return Ret<Unit>(null); });
        }

        [Fact]
        public void WaitersGetTheUnitInTheOrderTheyAsked()
        {
            var env = new Env();
            var r = new Resource(env, 1);
            var log = new List<string>();
            RunModel(env, ps =>
            {
                // This process starts before any requests, so it logs the full count of 1.
                Go(LogCount(r, log), ps);
                for (int i = 1; i <= 3; i++)
                {
                    var p = new Process(env);
                    string name = "got" + i;
                    // Each holder keeps the single unit for 2 time units, so the grants come at 0,
                    // 2 and 4. The count stays 0 after every grant because each release hands the
                    // unit straight to the next waiter.
                    Go(r.Request.Then(_ => Log(log, name)).Then(_ => LogCount(r, log)).Then(_ => p.Hold(2)).Then(_ => r.Release), ps);
                }
            }, new Specs(0, 6, 1));
            Assert.Equal(new[] { "count=1", "got1@0", "count=0", "got2@2", "count=0", "got3@4", "count=0" }, log);
        }

        [Fact]
        public void ReleaseWithNoWaiterFreesAUnitAndReleaseBeforeRequestFails()
        {
            var r = new Resource(new Env(), 2);
            var log = new List<string>();
            // This runs outside RunModel, with its own Run at time 0. Two requests take both
            // units; a release with no waiter then returns one, so the count goes from 0 to 1.
            Go(r.Request.Then(_ => r.Request).Then(_ => LogCount(r, log)).Then(_ => r.Release).Then(_ => LogCount(r, log)), At(new Run(), 0));
            Assert.Equal(new[] { "count=0", "count=1" }, log);
            // This uses a new Run, so no unit has been requested in it. The release fails even
            // though the earlier Run still holds a unit.
            var e = Assert.Throws<Exception>(() => Go(r.Release, At(new Run(), 0)));
            Assert.Equal("The variable was not requested", e.Message);
        }

        [Fact]
        public async Task ParallelRunsOfOneModelLoseNoRunsState()
        {
            var env = new Env();
            var r = new Resource(env, 1);
            var served = new Var<int>(env, 0);
            var model = Dyn(ps =>
            {
                for (int i = 0; i < 3; i++)
                {
                    var p = new Process(env);
                    // The three processes share one unit and each holds it for 1. The increments
                    // happen at 1, 2 and 3, so served is 3 at time 3.
                    Go(r.Request.Then(_ => p.Hold(1)).Then(_ => r.Release).Then(_ => DynamicsContModule.Lift(VarModule.IncValue(1, served))), ps);
                }
                return DynamicsWorkflow.dynamics.Bind(env.Run, Fn<Unit, Dynamics<int>>(_ => served.Value));
            });
            // Two threads of their own, so that the runs overlap.
            var last = await Task.WhenAll(Enumerable.Range(0, 2).Select(_ => Task.Factory.StartNew(() =>
                Enumerable.Range(0, 5000).Select(i => DynamicsModule.Run(model, new Specs(0, 3, 1))[3]).ToArray(), TaskCreationOptions.LongRunning)));
            // [3] picks the result at time 3 from each run's per-point array. All 10000 results
            // must be 3; any mixing of state between runs would change a count or raise an error.
            Assert.All(last.SelectMany(x => x), n => Assert.Equal(3, n));
        }
    }
}
