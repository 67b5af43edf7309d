/*
 * Header data for a parameter file; Created and Signature are nullable, so either may be absent.
 */
using System;

namespace ControllerTools.Parameters
{
    public class ParameterFileHeaderData
    {
        public ParameterFileHeaderData()
        {
        }

        public DateTime? Created { get; set; }
        public string Name { get; set; }
        public Guid? Signature { get; set; }
    }
}
