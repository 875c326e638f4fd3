/*
 * Exposes the DynamicsContBuilder from DynamicsContHelpers as an auto-opened F# module value named
 * dynamicscont.
 */
using AgentSupport;
using Microsoft.FSharp.Core;

namespace Torvatia.Aivika
{
    [CompilationMapping(SourceConstructFlags.Module), AutoOpen]
    public static class DynamicsContWorkflow
    {
        [CompilationMapping(SourceConstructFlags.Value)]
        public static DynamicsContBuilder dynamicscont
        {
            // Each read goes to DynamicsContHelpers.Builder; this class caches nothing.
            get { return DynamicsContHelpers.Builder; }
        }
    }
}
