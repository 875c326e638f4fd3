/*
 * Simulates customers sharing a one-unit server and prints the time and the number served so far
 * at each point of the run. The model is evaluated once, at the start time, and starts a chained
 * visit for each arrival. The Dynamics it returns then processes the due events at each point and
 * reads the time and the count.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.FSharp.Core;
using Torvatia.Aivika;

namespace SingleServer
{
    /// <summary>
    /// A single server: each customer arrives, waits for the server, is served for the service
    /// time and leaves. Prints the number served at each point of the run.
    /// Arguments: the service time, then the arrival times.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The invariant culture parses "2.5" the same way under any locale; an argument that
            // is not a number throws.
            double[] numbers = args.Select(a => double.Parse(a, CultureInfo.InvariantCulture)).ToArray();
            double service = numbers.Length > 0 ? numbers[0] : 2;
            double[] arrivals = numbers.Length > 1 ? numbers.Skip(1).ToArray() : new[] { 0, 1, 1.5 };

            DynamicsContBuilder dc = DynamicsContWorkflow.dynamicscont;
            DynamicsBuilder d = DynamicsWorkflow.dynamics;
            Env env = new Env();
            Resource server = new Resource(env, 1);
            Var<int> served = new Var<int>(env, 0);

            Dynamics<Dynamics<Tuple<double, int>>> model = new Dynamics<Dynamics<Tuple<double, int>>>(FSharpFunc<Parameters, Dynamics<Tuple<double, int>>>.FromConverter(ps =>
            {
                foreach (double arrival in arrivals)
                {
                    // Each customer gets its own Process, since a process holds at most one
                    // pending continuation per run.
                    Process customer = new Process(env);
                    DynamicsCont<Unit> visit =
                        dc.Bind(customer.HoldUntil(arrival), FSharpFunc<Unit, DynamicsCont<Unit>>.FromConverter(_ =>
                        dc.Bind(server.Request, FSharpFunc<Unit, DynamicsCont<Unit>>.FromConverter(_ =>
                        dc.Bind(customer.Hold(service), FSharpFunc<Unit, DynamicsCont<Unit>>.FromConverter(_ =>
                        dc.Bind(server.Release, FSharpFunc<Unit, DynamicsCont<Unit>>.FromConverter(_ =>
                        DynamicsContModule.Lift(VarModule.IncValue(1, served))))))))));
                    // The visit starts at the start point, and its final continuation does
                    // nothing.
                    DynamicsContModule.Run(visit, FSharpFunc<Unit, Unit>.FromConverter(_ => null)).Fun.Invoke(ps);
                }
                // Events are processed before the count is read, so the count includes every event
                // due by this point.
                return d.Bind(env.Run, FSharpFunc<Unit, Dynamics<Tuple<double, int>>>.FromConverter(_ =>
                    d.Bind(SD.Time, FSharpFunc<double, Dynamics<Tuple<double, int>>>.FromConverter(t =>
                    d.Bind(VarModule.Value(served), FSharpFunc<int, Dynamics<Tuple<double, int>>>.FromConverter(n =>
                    d.Return(Tuple.Create(t, n))))))));
            }));

            // (10 - 0) / 1 + 1 = 11 points: 0, 1, ..., 10.
            foreach (Tuple<double, int> point in DynamicsModule.Run(model, new Specs(0, 10, 1)))
            {
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}\t{1}", point.Item1, point.Item2));
            }
        }
    }
}
