/*
 * A named node in a tree of parameter descriptors, holding its own descriptors and its child
 * categories; the second constructor also records a parent category.
 */
using System.Collections.Generic;

namespace ControllerTools.Common.Parameters
{
    public class ParameterCategory
    {
        public string Name { get; set; }

        public IList<ControllerParameterDescriptor> Parameters { get; private set; }

        public IList<ParameterCategory> Categories { get; private set; }
		
		private ParameterCategory parent;

        /// <summary>
        /// Both constructors create empty lists, so Parameters and Categories are never null,
        /// though their contents can be changed from outside.
        /// </summary>
        public ParameterCategory() {
            Parameters = new List<ControllerParameterDescriptor>();
            Categories = new List<ParameterCategory>();
        }

        public ParameterCategory(ParameterCategory parent, string name) {
            this.parent = parent;
            Name = name;
            Parameters = new List<ControllerParameterDescriptor>();
            Categories = new List<ParameterCategory>();
        }
    }
}
