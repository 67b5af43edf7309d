/*
 * Holds a text parameter value under a lock and converts it to and from ASCII bytes, paired with a
 * descriptor that keeps length limits and creates the store instance. Bytes come in through Update
 * or RestoreBytes, which cut the text at the first null character, and go out through GetBytes
 * with no terminator added. The descriptor's Validate checks the value against the descriptor's
 * own limits.
 */
using System;
using System.Linq;
using System.Text;

namespace ControllerTools.Common.Parameters
{
  public class StringParameter : ControllerParameter
  {

    public StringParameter( ControllerParameterDescriptor descriptor ) : base(descriptor)
    {
      // These defaults leave the length unbounded, and the descriptor's Validate does not read
      // them.
      MaximumLength = int.MaxValue;
      MinimumLength = 0;
    }


    public int MaximumLength
    { get; set; }

    public int MinimumLength
    { get; set; }

    private string _value;

    readonly object _lock = new object();

    public override object Value
    {
      get
      {
        lock ( _lock )
        {
          return _value;
        }

      }

      set
      {
        // A null value and a non-string value both fail the as-cast, so both throw; the lock
        // guards only the store.
        string valStr = value as string;
        if ( valStr != null )
        {
          lock ( _lock )
          {
            _value = valStr;
          }
        }
        else
        {
          throw new ArgumentException( "unexpected type for value setter, expected string" );
        }
      }
    }

    public override int Update( byte[] source, int offset = 0 )
    {
      // Every byte from offset to the end is counted as read, even past a terminator: 8 bytes
      // starting "abc\0" at offset 0 give "abc" and return 8.
      int length = source.Count() - offset;
      var subString = Encoding.ASCII.GetString( source, offset, length );

      //look for a null terminator
      int i = subString.IndexOf( '\0' );
      if ( i > -1 )
      {
        subString = subString.Substring( 0, i );
      }

      this.Value = subString;

      //and return the source length
      return length;
    }

    public override void RestoreBytes( byte[] bytes )
    {
      Update( bytes );
    }

    public override byte[] GetBytes()
    {
      var str = (string)Value;
      
      // No terminator is added, so "abc" yields 3 bytes; an unset value is null, which makes
      // Encoding.GetBytes throw.
      return Encoding.ASCII.GetBytes( str );
    }

    public override bool SetValue( string value )
    {
      // Any non-null text is accepted, and no length limit is checked here.
      Value = value;
      return true;
    }

    public override string ExportValue()
    {
      return (string)Value;
    }

    public override bool ImportValue( string importText )
    {
      Value = importText;
      return true;
    }
  }

  /// <summary>
  /// Describes a null terminated string.
  /// </summary>
  public class StringParameterDescriptor : ControllerParameterDescriptor
  {
    public StringParameterDescriptor(UInt32 id, string name) : base(ParameterType.String, id, name)
    {
      MinimumLength = 0;
      MaximumLength = int.MaxValue;
    }

    public int MinimumLength
    { get; set; }

    public int MaximumLength
    { get; set; }


    /// <summary>
    /// Returns null when valid and a message when the length is outside the limits.
    /// </summary>
    public string Validate( StringParameter parameter )
    {
      
      var value = parameter.Value as string;

      // ValueError is checked first, so its message wins over a null or out-of-range string.
      if ( parameter.ValueError )
      {
        return "Unable to retrieve/set value";
      }

      if ( value == null)
      {
        return "String is null";
      }

      // Both bounds are inclusive: with limits 2 and 5, "ab" passes and "abcdef" fails.
      if ( value.Length >= MinimumLength && value.Length <= MaximumLength )
      {
        return null;
      }

      return "String length outside specified range";
    }

    public override string Validate( ControllerParameter parameter )
    {
      if( parameter is StringParameter )
      {
        return Validate( (StringParameter)parameter );
      }
      else
        throw new ArgumentException("Incorrect parameter type for validation.");
    }

    public override string Validate()
    {
      if( MinimumLength > MaximumLength )
        return "MinimumLength cannot be greater than MaximumLength";

      return null;
    }

    public override ControllerParameter CreateStoreInstance()
    {
      // Each call returns a new parameter tied to this descriptor.
      return new StringParameter( this );
    }
  }
}
