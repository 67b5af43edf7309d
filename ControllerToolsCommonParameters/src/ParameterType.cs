/*
 * Names the five parameter kinds that descriptor subclasses pass to their base constructor.
 */
namespace ControllerTools.Common.Parameters{
  public enum ParameterType
  {
    Numeric,
    String,
    Boolean,
    Enumeration,
    Struct
  }
}
