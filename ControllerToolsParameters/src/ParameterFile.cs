/*
 * Bundles one parameter file's units, message strings and header; both lists default to null.
 */
using System.Collections.Generic;

namespace ControllerTools.Parameters
{
    public class ParameterFile
    {
        public IList<ParameterFileUnit> Items { get; set; }
        public IList<string> Messages { get; set; }
        public ParameterFileHeaderData Header { get; set; }
    }
}
