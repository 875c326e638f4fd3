namespace AgentSupport
{
    internal static class DynamicsContHelpers
    {
        /// <summary>
        /// The one builder behind DynamicsContWorkflow.dynamicscont, made once and shared.
        /// </summary>
        internal static readonly Torvatia.Aivika.DynamicsContBuilder Builder = new Torvatia.Aivika.DynamicsContBuilder();
    }
}
