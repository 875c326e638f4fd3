/*
 * Holds a resource's per-run state, both keyed by run Id: the free unit count and the list of
 * continuations waiting for a unit. Count, Request and Release are steps whose closures read and
 * change this state.
 */
namespace Torvatia.Aivika
{
    using AgentSupport;
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Core;
    using System.Collections.Generic;

    /// <summary>
    /// A resource of number units, per run.
    /// </summary>
    public class Resource
    {
        internal readonly Env e;

        internal readonly int number;

        /// <summary>
        /// Free units per run: a request takes one when the count is above zero, and otherwise
        /// waits.
        /// </summary>
        internal FSharpRef<FSharpMap<long, FSharpRef<int>>> dict = new FSharpRef<FSharpMap<long, FSharpRef<int>>>(MapModule.Empty<long, FSharpRef<int>>());

        /// <summary>
        /// A request that finds no unit free appends its success continuation at the end.
        /// </summary>
        internal FSharpRef<FSharpMap<long, LinkedList<Dynamics<FSharpFunc<Unit, Unit>>>>> dictQueues =
            new FSharpRef<FSharpMap<long, LinkedList<Dynamics<FSharpFunc<Unit, Unit>>>>>(MapModule.Empty<long, LinkedList<Dynamics<FSharpFunc<Unit, Unit>>>>());

        internal FSharpRef<FSharpMap<long, Unit>> dictFin = new FSharpRef<FSharpMap<long, Unit>>(MapModule.Empty<long, Unit>());

        public Resource(Env e, int number)
        {
            this.e = e;
            this.number = number;
        }

        public DynamicsCont<int> Count
        {
            get { return new DynamicsCont<int>(new SimulationClosures.ResourceCountDynamics { @this = this, number = this.number }); }
        }

        public DynamicsCont<Unit> Request
        {
            get { return new DynamicsCont<Unit>(new SimulationClosures.ResourceRequestDynamics { @this = this, number = this.number }); }
        }

        public DynamicsCont<Unit> Release
        {
            get { return new DynamicsCont<Unit>(new SimulationClosures.ResourceReleaseDynamics { @this = this }); }
        }
    }
}
