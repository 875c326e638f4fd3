/*
 * Checks the Dynamics run loop and the continuation workflow, using small computations started at
 * a chosen time in a fresh Run. The tests cover evaluation at every point of the specs with a new
 * run per call, binding, and the combinators. They also cover the left-to-right order of the lift
 * arguments, how throws reach the error continuation, and addition of Dynamics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.FSharp.Core;
using Torvatia.Aivika;
using Xunit;
using static Simulation.Tests.H;

namespace Simulation.Tests
{
    public class DynamicsTests
    {
        private static readonly DynamicsContBuilder dc = DynamicsContWorkflow.dynamicscont;

        private static T RunAt<T>(DynamicsCont<T> m, double time = 0)
        {
            // The result stays default when m never calls its success continuation.
            T result = default(T);
            Start(m, At(new Run(), time), x => result = x);
            return result;
        }

        /// <summary>
        /// A step that logs its value when it runs and gives it.
        /// </summary>
        private static DynamicsCont<int> Step(List<int> log, int v)
        {
            // Delay makes the logging happen when the step runs rather than when it is built, so
            // the log shows the order in which steps ran.
            return dc.Delay(Fn<Unit, DynamicsCont<int>>(_ => { log.Add(v); return Ret(v); }));
        }

        [Fact]
        public void RunEvaluatesTheModelAtEveryPointInANewRun()
        {
            var ids = new List<long>();
            var model = Dyn(ps =>
            {
                ids.Add(ps.Run.Id);
                return Dyn(p => Tuple.Create(SD.Time.Fun.Invoke(p), SD.StartTime.Fun.Invoke(p), SD.StopTime.Fun.Invoke(p), SD.DT.Fun.Invoke(p)));
            });
            // (2 - 0) / 0.5 + 1 = 5 points, at 0, 0.5, 1, 1.5 and 2.
            var points = DynamicsModule.Run(model, new Specs(0, 2, 0.5));
            Assert.Equal(new[] { 0, 0.5, 1, 1.5, 2 }, points.Select(x => x.Item1));
            Assert.All(points, x => Assert.Equal(Tuple.Create(0.0, 2.0, 0.5), Tuple.Create(x.Item2, x.Item3, x.Item4)));
            // The model is evaluated once per Run, so ids gets one Id per call, each drawn from
            // the shared counter.
            DynamicsModule.Run(model, new Specs(0, 2, 0.5));
            Assert.NotEqual(ids[0], ids[1]);
        }

        [Fact]
        public void WorkflowGivesValuesAndLiftReadsTheCurrentTime()
        {
            // 2 is bound to x, and 2 * 10 gives 20.
            var m = dc.Delay(Fn<Unit, DynamicsCont<int>>(_ => Ret(2).Then(x => Ret(x * 10))));
            Assert.Equal(20, RunAt(m));
            Assert.Equal(4.0, RunAt(DynamicsContModule.Lift(SD.Time), 4));
        }

        [Fact]
        public void CombinatorsGiveTheirResults()
        {
            Assert.Equal(3, RunAt(DynamicsContModule.Map(Fn<int, int>(x => x + 1), Ret(2))));
            Assert.Equal(6, RunAt(DynamicsContModule.Ap(Ret(Fn<int, int>(x => x * 3)), Ret(2))));
            Assert.Equal(7, RunAt(DynamicsContModule.Mu(Ret(DynamicsContModule.Eta(7)))));
            Assert.Equal(Tuple.Create(1, "a"), RunAt(DynamicsContModule.Zip(Ret(1), Ret("a"))));
            Assert.Equal(Tuple.Create(1, "a", 2.5), RunAt(DynamicsContModule.Zip3(Ret(1), Ret("a"), Ret(2.5))));
        }

        [Fact]
        public void LiftsTakeTheirArgumentsLeftToRight()
        {
            var log = new List<int>();
            // Lift2 adds 2 and 3 to give 5, and the log shows that the first argument ran first.
            Assert.Equal(5, RunAt(DynamicsContModule.Lift2(Fn<int, FSharpFunc<int, int>>(a => Fn<int, int>(b => a + b)), Step(log, 2), Step(log, 3))));
            Assert.Equal(new[] { 2, 3 }, log);
            log.Clear();
            // 1 * 100 + 2 * 10 + 3 = 123, with the log in argument order.
            Assert.Equal(123, RunAt(DynamicsContModule.Lift3(Fn<int, FSharpFunc<int, FSharpFunc<int, int>>>(a => Fn<int, FSharpFunc<int, int>>(b => Fn<int, int>(c => a * 100 + b * 10 + c))),
                Step(log, 1), Step(log, 2), Step(log, 3))));
            Assert.Equal(new[] { 1, 2, 3 }, log);
            log.Clear();
            Assert.Equal(1234, RunAt(DynamicsContModule.Lift4(Fn<int, FSharpFunc<int, FSharpFunc<int, FSharpFunc<int, int>>>>(a => Fn<int, FSharpFunc<int, FSharpFunc<int, int>>>(b => Fn<int, FSharpFunc<int, int>>(c => Fn<int, int>(d => a * 1000 + b * 100 + c * 10 + d)))),
                Step(log, 1), Step(log, 2), Step(log, 3), Step(log, 4))));
            Assert.Equal(new[] { 1, 2, 3, 4 }, log);
            log.Clear();
            Assert.Equal(12345, RunAt(DynamicsContModule.Lift5(Fn<int, FSharpFunc<int, FSharpFunc<int, FSharpFunc<int, FSharpFunc<int, int>>>>>(a => Fn<int, FSharpFunc<int, FSharpFunc<int, FSharpFunc<int, int>>>>(b => Fn<int, FSharpFunc<int, FSharpFunc<int, int>>>(c => Fn<int, FSharpFunc<int, int>>(d => Fn<int, int>(e => a * 10000 + b * 1000 + c * 100 + d * 10 + e))))),
                Step(log, 1), Step(log, 2), Step(log, 3), Step(log, 4), Step(log, 5))));
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, log);
        }

        [Fact]
        public void ThrowsGoToTheErrorContinuationOnce()
        {
            // A throw in the bound function reaches the caller with its own message.
            var e1 = Assert.Throws<InvalidOperationException>(() => RunAt(Ret(1).Then<int, int>(_ => throw new InvalidOperationException("bind"))));
            Assert.Equal("bind", e1.Message);
            var e2 = Assert.Throws<InvalidOperationException>(() => RunAt(DynamicsContModule.Lift(Dyn<int>(_ => throw new InvalidOperationException("lift")))));
            Assert.Equal("lift", e2.Message);

            // A throw in the continuation itself is not routed to the error continuation.
            int errors = 0;
            // The success half throws, and the error half counts its calls.
            var pair = Dyn(ps => Tuple.Create(Fn<int, Unit>(_ => throw new InvalidOperationException("cont")), Fn<Exception, Unit>(e => { errors++; return null; })));
            var ps0 = At(new Run(), 0);
            // Lift of a constant calls the success half, whose throw escapes without the error
            // half being called.
            Assert.Throws<InvalidOperationException>(() => DynamicsContModule.Lift(SD.Eta(1)).f.Invoke(pair).Fun.Invoke(ps0));
            Assert.Equal(0, errors);
            // A throw inside the lifted Dynamics goes to the error half once, and nothing escapes.
            DynamicsContModule.Lift(Dyn<int>(_ => throw new InvalidOperationException("lift"))).f.Invoke(pair).Fun.Invoke(ps0);
            Assert.Equal(1, errors);
        }

        [Fact]
        public void AdditionGivesTheSumAtEveryPoint()
        {
            var ps = At(new Run(), 3);
            // At time 3: 1.5 + 3 = 4.5, then 3 + 3 = 6.
            Assert.Equal(4.5, Dynamics<double>.op_Addition(1.5, SD.Time).Fun.Invoke(ps));
            Assert.Equal(6.0, Dynamics<double>.op_Addition(SD.Time, SD.Time).Fun.Invoke(ps));
        }
    }
}
