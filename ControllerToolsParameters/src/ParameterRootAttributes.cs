/*
 * Names the root node and its attributes, and lists the three attribute names valid on that root.
 */
using System.Collections.ObjectModel;

namespace ControllerTools.Parameters
{
    public static class ParameterRootAttributes
    {
        public const string NodeName = "parameters";

        public const string Generated = "generated";
        public const string Signature = "configuration";
        public const string Name = "name";

        /// <summary>
        /// Wrapping the array stops callers adding, removing or replacing entries through this
        /// collection.
        /// </summary>
        public static ReadOnlyCollection<string> ValidAttributes = new ReadOnlyCollection<string> (new[]
            {
                Generated,
                Signature,
                Name
            });
    }
}
