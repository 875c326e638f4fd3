/*
 * Gives the start time, stop time and step of the specs, and the current time, as Dynamics values,
 * along with Eta for a constant. The source classes read these same values from the Parameters
 * they are evaluated at.
 */
namespace Torvatia.Aivika
{
    using AgentSupport;
    using Microsoft.FSharp.Core;

    /// <summary>
    /// The simulation clock: the specs' times and the current time as Dynamics values.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class SD
    {
        public static Dynamics<double> StartTime
        {
            get { return SimulationClock.StartTime; }
        }

        public static Dynamics<double> StopTime
        {
            get { return SimulationClock.StopTime; }
        }

        public static Dynamics<double> DT
        {
            get { return SimulationClock.DT; }
        }

        public static Dynamics<double> Time
        {
            get { return SimulationClock.Time; }
        }

        /// <summary>
        /// The Dynamics that gives a at every point.
        /// </summary>
        public static Dynamics<T> Eta<T>(T a)
        {
            // The parameters are ignored, so op_Addition(1.5, SD.Time) at time 3 gives 1.5 + 3 =
            // 4.5.
            return new Dynamics<T>(FSharpFunc<Parameters, T>.FromConverter(_ => a));
        }

        internal class StartTimeSource : FSharpFunc<Parameters, double>
        {
            public override double Invoke(Parameters ps)
            {
                // The value is read from the specs, so it is the same at every point of a run.
                return ps.Specs.StartTime;
            }
        }

        internal class StopTimeSource : FSharpFunc<Parameters, double>
        {
            public override double Invoke(Parameters ps)
            {
                return ps.Specs.StopTime;
            }
        }

        internal class DeltaTimeSource : FSharpFunc<Parameters, double>
        {
            public override double Invoke(Parameters ps)
            {
                return ps.Specs.DT;
            }
        }

        internal class TimeSource : FSharpFunc<Parameters, double>
        {
            public override double Invoke(Parameters ps)
            {
                // This is the time of the evaluation point; inside an event processed by Env.call,
                // it is the event's own time.
                return ps.Time;
            }
        }
    }
}
