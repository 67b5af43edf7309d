/*
 * Defines protobuf-net contracts for a logged record. A DataLogEntry carries optional timing
 * fields (a millisecond offset, a date and a time) and a repeated list of ParameterEntry items.
 * Each ParameterEntry pairs a required paramID with several typed value slots, from bool to
 * string, so one schema covers parameters of differing types. Nullable members let an unset field
 * be told apart from a zero. Both classes implement IExtensible, so fields not named here are kept
 * when a message is read.
 */
using System.Collections.Generic;
using System.ComponentModel;
using ProtoBuf;

namespace datalogging
{
  [global::ProtoBuf.ProtoContract(Name=@"ParameterEntry")]
  public class ParameterEntry : global::ProtoBuf.IExtensible
  {
    public ParameterEntry() {}
    private uint? _paramID;
    /// <summary>
    /// This is tag 1 and is required, so each parameter value is keyed by this ID. Renumbering any
    /// tag in this file stops data that was already written from being read back.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"paramID", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public uint? paramID
    {
      get { return _paramID; }
      set { _paramID = value; }
    }


    private bool? _bool_value;
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"bool_value", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(bool))]
    public bool? bool_value
    {
      get { return _bool_value; }
      set { _bool_value = value; }
    }

    private uint? _u32_value;
    /// <summary>
    /// TwosComplement stores unsigned values as plain varints, so small numbers take one byte.
    /// </summary>
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"u32_value", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(uint))]
    public uint? u32_value
    {
      get { return _u32_value; }
      set { _u32_value = value; }
    }


    private int? _s32_value;
    /// <summary>
    /// ZigZag maps signed values so that small negatives stay short, for example -1 becomes 1 and
    /// takes one byte instead of ten under a plain varint.
    /// </summary>
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"s32_value", DataFormat = global::ProtoBuf.DataFormat.ZigZag)]
    [global::System.ComponentModel.DefaultValue(default(int))]
    public int? s32_value
    {
      get { return _s32_value; }
      set { _s32_value = value; }
    }

    private ulong? _u64_value;
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"u64_value", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(ulong))]
    public ulong? u64_value
    {
      get { return _u64_value; }
      set { _u64_value = value; }
    }


    private long? _s64_value;
    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name=@"s64_value", DataFormat = global::ProtoBuf.DataFormat.ZigZag)]
    [global::System.ComponentModel.DefaultValue(default(long))]
    public long? s64_value
    {
      get { return _s64_value; }
      set { _s64_value = value; }
    }

    private float? _float_value;
    /// <summary>
    /// FixedSize writes the float as four bytes whatever its value.
    /// </summary>
    [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name=@"float_value", DataFormat = global::ProtoBuf.DataFormat.FixedSize)]
    [global::System.ComponentModel.DefaultValue(default(float))]
    public float? float_value
    {
      get { return _float_value; }
      set { _float_value = value; }
    }


    private double? _double_value;
    [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name=@"double_value", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(double))]
    public double? double_value
    {
      get { return _double_value; }
      set { _double_value = value; }
    }


    /// <summary>
    /// The field starts as empty rather than null, which matches its declared DefaultValue of
    /// empty.
    /// </summary>
    private string _string_value = "";
    [global::ProtoBuf.ProtoMember(9, IsRequired = false, Name=@"string_value", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue("")]
    public string string_value
    {
      get { return _string_value; }
      set { _string_value = value; }
    }
    /// <summary>
    /// This holds fields read from the wire that this contract does not name, so they survive being
    /// written back.
    /// </summary>
    private ProtoBuf.IExtension extensionObject;
    ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      { return ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
  }

  /// <summary>
  /// Tags 1 to 3 are the timing fields, and the parameter list sits at tag 8.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"DataLogEntry")]
  public class DataLogEntry : global::ProtoBuf.IExtensible
  {
    public DataLogEntry() {}

    private uint? _millisecond_offset;
    /// <summary>
    /// The offset is in milliseconds. Unlike paramID it is optional, so a null value is simply not
    /// sent.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"millisecond_offset", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public uint? millisecond_offset
    {
      get { return _millisecond_offset; }
      set { _millisecond_offset = value; }
    }

    private uint? _date;
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"date", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public uint? date
    {
      get { return _date; }
      set { _date = value; }
    }
    private uint? _time;
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"time", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public uint? time
    {
      get { return _time; }
      set { _time = value; }
    }
    /// <summary>
    /// The list starts empty so callers can Add without a null check. As a repeated field, each
    /// item is written as its own tag-8 entry.
    /// </summary>
    private global::System.Collections.Generic.List<ParameterEntry> _parameters = new global::System.Collections.Generic.List<ParameterEntry>();
    [global::ProtoBuf.ProtoMember(8, Name=@"parameters", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<ParameterEntry> parameters
    {
      get { return _parameters; }
      set { _parameters = value; }
    }
    /// <summary>
    /// This keeps unnamed wire fields of the entry so they survive a read-then-write round trip.
    /// </summary>
    private ProtoBuf.IExtension extensionObject;
    ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      { return ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
  }

}
