using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ControllerTools.Common.Parameters
{
  ///<summary>
  /// <remarks> This is only a partial implementation of a structure, many methods are not implemented.
  /// This is a fundemental implemetation of a data structure that can handle user defined data structures.
  /// More implementing classes should be made that inherit from this type.
  /// </remarks>
  ///</summary>
  internal class StructParameter : ControllerParameter
  {
    public List<ControllerParameter> Elements
    { get; private set; }

    protected byte[] _bytes = null;

    readonly object _lock = new object();

    /// <summary>
    /// Builds one child store per element descriptor, in descriptor order; that order defines the
    /// byte layout used by Update and the value setter.
    /// </summary>
    public StructParameter( ControllerParameterDescriptor descriptor ) : base(descriptor)
    {
      var structDes = descriptor as StructParameterDescriptor;
      Elements = new List<ControllerParameter>();
      foreach( var desc in structDes.Elements )
      {
        Elements.Add( desc.CreateStoreInstance());
      }
    }

    public override object Value
    {
      get
      {
        lock ( _lock )
        {
          var vals = new List<object>();
          foreach( var element in Elements )
          {
            vals.Add( element.Value );
          }
          return vals;
        }
      }

      // Assigns elements pairwise by index and rebuilds the cached byte image from each element's
      // bytes; the list must not be longer than Elements.
      set
      {
        var values = value as List<object>; 
        if ( values != null ) //make sure there's something to process..
        {
          lock ( _lock )
          {
            // Only the elements covered by the list contribute bytes, so a shorter list produces a
            // shorter image.
            var byteBuffer = new List<byte>();
            for ( int i = 0; i < values.Count; i++ )
            {
              Elements[i].Value = values[i];
              byteBuffer.AddRange( Elements[i].GetBytes() );
            }
            _bytes = byteBuffer.ToArray();
          }         
        }
        else
        {
          throw new ArgumentException( "Unexpected values for the value setter" );
        }

      }
    }

    /// <summary>
    /// Reads elements one after another, each starting where the previous stopped; elements reached
    /// after the buffer is exhausted are left unchanged.
    /// </summary>
    public override int Update( byte[] bytes, int offset = 0 )
    {
      int readBytes = 0;
      if ( bytes == null )
      {
        throw new ArgumentNullException( "bytes" );
      }

      for ( int i = 0; i < Elements.Count; i++ )
      {
        if ( offset + readBytes < bytes.Length )
        {
          // Each element's return value is the number of bytes it consumed, which advances the
          // read position for the next element.
          readBytes += Elements[i].Update( bytes, offset + readBytes );
        }
      }
      return readBytes;

    }

    /// <summary>
    /// Returns the image cached by the last value assignment, not bytes derived from current
    /// element values; it is null until Value has been set.
    /// </summary>
    public override byte[] GetBytes()
    {
      lock (_lock)
      {
       return _bytes; 
      }
      
    }
    
    public override void RestoreBytes( byte[] bytes )
    {
      Update( bytes );
    }

    /// <summary>
    /// Because a struct is not assignable via a single value, this will always return false.
    /// </summary>
    /// <param name="newValue"></param>
    /// <returns></returns>
    public override bool SetValue( string newValue )
    {
      return false;
    }

    public override string ExportValue()
    {
      return "";
    }

    public override bool ImportValue( string importText )
    {
      return false;
    }
  }

  ///<summary>
  /// <remarks> This is only a partial implementation of a structure, many methods are not implemented.
  /// This is a fundemental implemetation of a data structure that can handle user defined data structures.
  /// More implementing classes should be made that inherit from this type.
  /// </remarks>
  ///</summary>
  public class StructParameterDescriptor : ControllerParameterDescriptor
  {
    public StructParameterDescriptor( UInt32 id, string name ) : base( ParameterType.Struct, id, name )
    {
      Elements = new List<ControllerParameterDescriptor>();
    }

    public IList<ControllerParameterDescriptor> Elements
    { get; set; }

    public override ControllerParameter CreateStoreInstance()
    {
      return new StructParameter( this );
    }

    public override string Validate()
    {
      return null;
    }

    private string Validate(StructParameter parameter)
    {
      if ( parameter.ValueError)
      {
        return "Unable to retrieve/set value";
      }

      var elements = parameter.Elements;

      // A count mismatch throws instead of returning a message, since elements could not be paired
      // by index.
      if ( Elements.Count != elements.Count )
      {
        throw new ArgumentException( "The struct parameter elements do not match the struct descriptor elements." );
      }
      // Stops at the first element whose validation returns a non-empty message; an empty string
      // from a child counts as valid.
      for ( int i = 0; i < Elements.Count(); i++ )
      {
        var result = Elements[i].Validate( elements[i] );
        if ( !String.IsNullOrEmpty( result ) )
        {
          return result;
        }
      }
      return null;
    }

    public override string Validate( ControllerParameter parameter )
    {
      var structParameter = parameter as StructParameter;
      if ( structParameter != null )
      {
        return Validate( structParameter );
      }
      else
      throw new ArgumentException("Can only process StructParameter types", "parameter");
    }
  }
}
