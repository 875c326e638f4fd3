/*
 * Keeps four shared time values as static fields. Each value wraps its own source object in a
 * Dynamics<double>. They are built once, when the class is first used, so every caller reads the
 * same instances.
 */
namespace AgentSupport
{
    internal static class SimulationClock
    {
        [Microsoft.FSharp.Core.CompiledName("StartTime"), System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal static readonly Torvatia.Aivika.Dynamics<double> StartTime;

        [Microsoft.FSharp.Core.CompiledName("StopTime"), System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal static readonly Torvatia.Aivika.Dynamics<double> StopTime;

        [Microsoft.FSharp.Core.CompiledName("DT"), System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal static readonly Torvatia.Aivika.Dynamics<double> DT;

        [Microsoft.FSharp.Core.CompiledName("Time"), System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal static readonly Torvatia.Aivika.Dynamics<double> Time;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal static int Counter;

        /// <summary>
        /// Runs once, before any field is first read, so the readonly fields are set before use.
        /// Each field gets a new source instance of its own.
        /// </summary>
        static SimulationClock()
        {
            AgentSupport.SimulationClock.StartTime = new Torvatia.Aivika.Dynamics<double>(new Torvatia.Aivika.SD.StartTimeSource());
            AgentSupport.SimulationClock.StopTime = new Torvatia.Aivika.Dynamics<double>(new Torvatia.Aivika.SD.StopTimeSource());
            AgentSupport.SimulationClock.DT = new Torvatia.Aivika.Dynamics<double>(new Torvatia.Aivika.SD.DeltaTimeSource());
            AgentSupport.SimulationClock.Time = new Torvatia.Aivika.Dynamics<double>(new Torvatia.Aivika.SD.TimeSource());
        }
    }
}
