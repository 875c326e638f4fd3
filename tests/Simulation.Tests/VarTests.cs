/*
 * These tests cover Var and MemorylessVar. A Var keeps a per-Run history of values by time and
 * refuses writes earlier than its latest write. A MemorylessVar keeps only its latest value and
 * refuses reads or writes at earlier times.
 */
using System;
using System.Linq;
using Microsoft.FSharp.Core;
using Torvatia.Aivika;
using Xunit;
using static Simulation.Tests.H;

namespace Simulation.Tests
{
    public class VarTests
    {
        [Fact]
        public void VarReadsTheValueOfEachTimeAndRefusesThePast()
        {
            var run = new Run();
            var v = new Var<int>(new Env(), -1);
            v.SetValue(10).Fun.Invoke(At(run, 0));
            v.SetValue(20).Fun.Invoke(At(run, 2));
            v.SetValue(50).Fun.Invoke(At(run, 5));
            v.SetValue(55).Fun.Invoke(At(run, 5));
            // A read returns the value of the latest write at or before its time, so 1 reads 10
            // and 3 reads 20. The second write at 5 replaces the first. The initial -1 is never
            // read because a value is set at 0.
            Assert.Equal(new[] { 10, 10, 20, 20, 55, 55 }, new[] { 0.0, 1, 2, 3, 5, 6 }.Select(t => v.Value.Fun.Invoke(At(run, t))));
            // The latest write was at 5, so a write at 4 is rejected.
            var e = Assert.Throws<Exception>(() => v.SetValue(40).Fun.Invoke(At(run, 4)));
            Assert.Equal("Cannot update the past data", e.Message);
        }

        [Fact]
        public void IncValueAddsEachTimeAndDecValueIsNotSupported()
        {
            var env = new Env();
            var ps = At(new Run(), 1);
            var v = new Var<int>(env, 7);
            var inc = VarModule.IncValue(3, v);
            // The same inc computation is invoked twice at one time, and each call adds 3: 7, then
            // 10, then 13.
            inc.Fun.Invoke(ps);
            Assert.Equal(10, VarModule.Value(v).Fun.Invoke(ps));
            inc.Fun.Invoke(ps);
            Assert.Equal(13, VarModule.Value(v).Fun.Invoke(ps));
            Assert.Throws<NotSupportedException>(() => VarModule.DecValue(1, v).Fun.Invoke(ps));
            // The failed DecValue leaves the value at 13.
            Assert.Equal(13, VarModule.Value(v).Fun.Invoke(ps));
            Assert.Same(env, VarModule.Env(v));
        }

        [Fact]
        public void RunsOverOneVarKeepSeparateHistories()
        {
            var v = new Var<int>(new Env(), 0);
            // At each point the model reads v, adds 1 and returns the value it read.
            var model = Dyn(_ => DynamicsWorkflow.dynamics.Bind(v.Value, Fn<int, Dynamics<int>>(x =>
                DynamicsWorkflow.dynamics.Bind(VarModule.IncValue(1, v), Fn<Unit, Dynamics<int>>(u => DynamicsWorkflow.dynamics.Return(x))))));
            // The points are 0, 1 and 2. Each run starts again from the initial 0, and afterwards
            // the Var's per-run table is empty.
            Assert.Equal(new[] { 0, 1, 2 }, DynamicsModule.Run(model, new Specs(0, 2, 1)));
            Assert.Equal(new[] { 0, 1, 2 }, DynamicsModule.Run(model, new Specs(0, 2, 1)));
            Assert.True(v.dict.contents.IsEmpty);
        }

        [Fact]
        public void MemorylessVarKeepsTheLastValueAndRefusesThePast()
        {
            var run = new Run();
            var v = new MemorylessVar<string>("init");
            // Before any write, a read returns the initial value.
            Assert.Equal("init", v.Value.Fun.Invoke(At(run, 0)));
            v.SetValue("a").Fun.Invoke(At(run, 2));
            v.SetValue("b").Fun.Invoke(At(run, 3));
            Assert.Equal("b", v.Value.Fun.Invoke(At(run, 4)));
            // A read at 4 has already happened, so a read at 2 fails, and so does a write at 2.
            Assert.Equal("Cannot request the past data", Assert.Throws<Exception>(() => v.Value.Fun.Invoke(At(run, 2))).Message);
            Assert.Equal("Cannot update the past data", Assert.Throws<Exception>(() => v.SetValue("c").Fun.Invoke(At(run, 2))).Message);
        }
    }
}
