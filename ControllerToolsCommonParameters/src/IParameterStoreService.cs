/*
 * Declares a store that takes parameter descriptors, singly or grouped in categories, and returns
 * stored parameters by descriptor, by numeric id, or all together.
 */
using System.Collections.Generic;

namespace ControllerTools.Common.Parameters
{
  public interface IParameterStoreService
  {
    void Register( IList<ParameterCategory> categories );

    void Register( ControllerParameterDescriptor descriptor );

    void Register( ParameterCategory category );

    ControllerParameter Get( ControllerParameterDescriptor descriptor );

    ControllerParameter Get( uint id );
    IList<ControllerParameter> GetAll();
  }
}
