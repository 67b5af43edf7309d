/*
 * Tests for parameter descriptors, the values they create, and the XML parameter file writer and
 * reader. Numeric, boolean, string, enumeration and struct descriptors set type, range, scale and
 * labels. Their values, made by CreateStoreInstance or by StandardParameterStore.Register, convert
 * between text, raw bytes and typed values. Validate returns a message string, or null when
 * nothing is wrong. The file tests write values to a temporary file with ParametersFileGenerator
 * and read them back through ParametersFileReader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ControllerTools.Common.Parameters;
using ControllerTools.Parameters;
using Xunit;

namespace ControllerTools.Tests
{
    public class ParameterModelTests
    {
        /// <summary>
        /// Builds a fresh enumeration with id 5, a one-byte unsigned base, and options Low=0 and
        /// High=16. Tests add options to the result, so each call gives a new instance.
        /// </summary>
        static EnumerationParameterDescriptor Mode()
        {
            var mode = new EnumerationParameterDescriptor(5, "Mode")
            {
                BaseTypeDescriptor = new NumericParameterDescriptor(NumericParameterType.Unsigned8Bit, 5, "Mode")
            };
            mode.AllowedValues.Add(new EnumerationParameterOption { Name = "Low", Value = 0UL });
            mode.AllowedValues.Add(new EnumerationParameterOption { Name = "High", Value = 16UL });
            return mode;
        }

        [Fact]
        public void StoreHoldsOneValueForEveryDescriptorOfEveryKind()
        {
            var root = new ParameterCategory { Name = "Parameters" };
            var engine = new ParameterCategory(root, "Engine");
            // The child gets its parent in the constructor and is also added to the parent's
            // Categories. Register still finds Trim in it, so nested categories are walked.
            root.Categories.Add(engine);
            engine.Parameters.Add(new NumericParameterDescriptor(NumericParameterType.SignedFixed16Bit, 1, "Trim") { Scale = 2, Units = "V" });
            root.Parameters.Add(new BooleanParameterDescriptor(2, "Fan") { OnLabel = "Running", OffLabel = "Stopped" });
            root.Parameters.Add(new StringParameterDescriptor(3, "Label") { MaximumLength = 4 });
            root.Parameters.Add(Mode());
            var pair = new StructParameterDescriptor(6, "Pair");
            pair.Elements.Add(new NumericParameterDescriptor(NumericParameterType.Unsigned16Bit, 0, "A"));
            pair.Elements.Add(new BooleanParameterDescriptor(1, "B"));
            root.Parameters.Add(pair);

            var store = new StandardParameterStore();
            store.Register(new List<ParameterCategory> { root });
            // Five descriptors give five values: Trim in Engine, plus Fan, Label, Mode and Pair at
            // the root. Pair's elements are not counted separately.
            Assert.Equal(5, store.GetAll().Count);

            var trim = store.Get(1);
            // Scale 2 means two decimal places: "-12.34" is stored as the integer -1234 in the
            // signed 16-bit field. The display string adds the units after a space.
            Assert.True(trim.SetValue("-12.34"));
            Assert.Equal(BitConverter.GetBytes((short)-1234), trim.GetBytes());
            Assert.Equal("-12.34 V", trim.GetValueString());
            trim.Update(BitConverter.GetBytes((short)250));
            // The raw value 250 with scale 2 reads back as the decimal 2.5.
            Assert.Equal(2.5m, trim.Value);

            var fan = store.Get(2);
            fan.Update(new byte[] { 1 });
            Assert.Equal("Running", fan.GetValueString());
            // Text outside what the boolean accepts returns false.
            Assert.False(fan.SetValue("maybe"));

            var label = store.Get(3);
            // The string ends at the first zero byte, so the 'z' after it is ignored.
            label.Update(new byte[] { (byte)'a', (byte)'b', 0, (byte)'z' });
            Assert.Equal("ab", label.Value);
            // Assigning Value directly skips the length check; only Validate reports that 8
            // characters exceed MaximumLength 4.
            label.Value = "too long";
            Assert.Equal("String length outside specified range", label.Descriptor.Validate(label));

            var mode = store.Get(5);
            Assert.True(mode.SetValue("High"));
            // Setting by option name stores that option's value, 16, in the base type's single
            // byte. The second Update argument is an offset into the buffer.
            Assert.Equal(new byte[] { 16 }, mode.GetBytes());
            mode.Update(new byte[] { 0 }, 0);
            Assert.Equal("Low", mode.GetValueString());
            Assert.False(mode.SetValue("Medium"));

            var structure = store.Get(6);
            // Update returns the number of bytes consumed: 2 for the ushort A and 1 for the bool
            // B. Numeric elements come back as decimal, so 0x1234 reads as 4660m.
            Assert.Equal(3, structure.Update(new byte[] { 0x34, 0x12, 1 }));
            Assert.Equal(new object[] { 4660m, true }, ((List<object>)structure.Value).ToArray());
            structure.Value = new List<object> { (ushort)7, false };
            // Element values are written in element order: 7 as 0x07,0x00, then false as 0.
            Assert.Equal(new byte[] { 7, 0, 0 }, structure.GetBytes());
            // Offset 1 skips the leading 0xFF; the count is still 3 and the result is unchanged.
            Assert.Equal(3, structure.Update(new byte[] { 0xFF, 0x34, 0x12, 1 }, 1));
            Assert.Equal(new object[] { 4660m, true }, ((List<object>)structure.Value).ToArray());
        }

        [Fact]
        public void NumericValuesStayWithinTheirSizeSignAndRange()
        {
            var unsigned = new NumericParameterDescriptor(NumericParameterType.Unsigned8Bit, 1, "U");
            // An unsigned 8-bit value tops out at 255.
            Assert.Equal(255m, unsigned.GetMaxValue());
            unsigned.SetMinValue(10UL);
            // A negative minimum is ignored for an unsigned type, so the earlier minimum of 10
            // stays.
            unsigned.SetMinValue(-3L);
            Assert.Equal(10UL, unsigned.MinValue);
            var value = unsigned.CreateStoreInstance();
            // A new value starts at the minimum, 10.
            Assert.Equal(10m, value.Value);
            Assert.Null(unsigned.Validate(value));
            // Update takes the raw byte 9 even though it is below the minimum; only Validate flags
            // it.
            value.Update(new byte[] { 9 });
            Assert.Equal("Out of range", unsigned.Validate(value));
            Assert.False(value.SetValue("-1"));
            Assert.False(value.ImportValue("-1"));
            Assert.False(value.SetValue("300"));
            // The failed SetValue and ImportValue calls leave the stored byte at 9.
            Assert.Equal(new byte[] { 9 }, value.GetBytes());
            Assert.Equal(9m, value.Value);

            var negative = new NumericParameterDescriptor(NumericParameterType.Signed32Bit, 2, "S");
            negative.SetMinValue(-100L);
            negative.SetMaxValue(-20L);
            var negativeValue = negative.CreateStoreInstance();
            // Here the start value is -20, the end of the -100..-20 range nearest zero.
            Assert.Equal(-20m, negativeValue.Value);
            // 0xFFFFFFCE read little-endian is -50.
            negativeValue.Update(new byte[] { 0xCE, 0xFF, 0xFF, 0xFF });
            Assert.Equal(-50m, negativeValue.Value);
            Assert.Null(negative.Validate(negativeValue));
            // Value accepts a short or a double and holds either as a decimal.
            negativeValue.Value = (short)-30;
            Assert.Equal(-30m, negativeValue.Value);
            negativeValue.Value = -40.0;
            Assert.Equal(-40m, negativeValue.Value);
            negative.SetMaxValue(-200L);
            // A maximum below the minimum makes the descriptor itself invalid.
            Assert.NotNull(negative.Validate());

            var fixedPoint = new NumericParameterDescriptor(NumericParameterType.UnsignedFixed32Bit, 3, "F") { Scale = 3 };
            var fixedValue = fixedPoint.CreateStoreInstance();
            // Scale 3 turns "1.5" into the integer 1500; export gives back "1.5" with no trailing
            // zeros.
            Assert.True(fixedValue.ImportValue("1.5"));
            Assert.Equal(BitConverter.GetBytes(1500u), fixedValue.GetBytes());
            Assert.Equal("1.5", fixedValue.ExportValue());
            Assert.False(fixedValue.ImportValue("lots"));
            // Validating a value made by another kind of descriptor throws instead of returning a
            // message.
            Assert.Throws<ArgumentException>(() => unsigned.Validate(new BooleanParameterDescriptor(4, "B").CreateStoreInstance()));
        }

        [Fact]
        public void DescriptorsRejectInconsistentDefinitions()
        {
            var mode = Mode();
            Assert.Null(mode.Validate());
            var value = mode.CreateStoreInstance();
            Assert.Null(mode.Validate(value));
            value.Update(new byte[] { 3 }, 0);
            // 3 matches no option. Validate reports it and the display string is empty.
            Assert.Equal("Value outside specified range", mode.Validate(value));
            Assert.Equal(string.Empty, value.GetValueString());
            value.Update(new byte[] { 16 }, 0);
            Assert.Equal("High", value.GetValueString());
            // Validate reads the current AllowedValues, so the option added here makes 8 valid
            // afterwards.
            mode.AllowedValues.Add(new EnumerationParameterOption { Name = "Middle", Value = 8 });
            value.Update(new byte[] { 8 }, 0);
            Assert.Null(mode.Validate(value));
            mode.AllowedValues.Add(new EnumerationParameterOption { Name = "Low", Value = 1UL });
            // A repeated name fails even though its value, 1, differs from the first Low.
            Assert.Equal("All value names must be unique", mode.Validate());
            Assert.Equal("Must have at least one value", new EnumerationParameterDescriptor(1, "Empty").Validate());
            // A minimum length above the maximum is rejected; the message text is not checked.
            Assert.NotNull(new StringParameterDescriptor(1, "S") { MinimumLength = 5, MaximumLength = 2 }.Validate());
        }

        [Fact]
        public void ParameterFilesAreWrittenAndReadBack()
        {
            // With Scale 1, "123.4" becomes 1234 in the unsigned 16-bit field.
            var speed = new NumericParameterDescriptor(NumericParameterType.Unsigned16Bit, 1, "Speed") { Scale = 1 }.CreateStoreInstance();
            speed.SetValue("123.4");
            var fan = new BooleanParameterDescriptor(2, "Fan").CreateStoreInstance();
            fan.Value = true;
            var mode = Mode().CreateStoreInstance();
            mode.SetValue("High");
            // The GUID is written as the file header's signature and compared after reading.
            var configuration = Guid.NewGuid();
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");

            var generator = new ParametersFileGenerator();
            generator.Initialize(configuration, "Saved", path);
            foreach (var parameter in new[] { speed, fan, mode })
            {
                generator.Add(parameter);
            }
            Assert.True(generator.GenerateFile());
            // Add rejects null even on a generator that was never initialised.
            Assert.Throws<ArgumentNullException>(() => new ParametersFileGenerator().Add(null));

            var reader = new ParametersFileReader();
            Assert.True(reader.Open(path));
            var file = reader.Read();
            Assert.Equal("Saved", file.Header.Name);
            Assert.Equal(configuration, file.Header.Signature);
            Assert.True(file.Header.Created.HasValue);
            // Items keep the order of Add and carry each descriptor's id; mode's id is 5.
            Assert.Equal(new ushort?[] { 1, 2, 5 }, file.Items.Select(i => i.Parameter).ToArray());

            var restored = new NumericParameterDescriptor(NumericParameterType.Unsigned16Bit, 1, "Speed") { Scale = 1 }.CreateStoreInstance();
            // An item's Value is text that ImportValue accepts, giving the same bytes as the saved
            // value.
            Assert.True(restored.ImportValue(file.Items[0].Value));
            Assert.Equal(speed.GetBytes(), restored.GetBytes());
            var restoredMode = Mode().CreateStoreInstance();
            Assert.True(restoredMode.ImportValue(file.Items[2].Value));
            Assert.Equal("High", restoredMode.GetValueString());
        }

        [Fact]
        public void ParameterFileReaderReportsWhatItCannotUse()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            // The hand-written file has a parameter with no id, one whose id 70000 does not fit a
            // ushort, one usable entry, and a comment node.
            File.WriteAllText(path, "<parameters name='x'><!-- saved --><parameter>1</parameter><parameter id='70000'>2</parameter><parameter id='3'>4</parameter></parameters>");
            var reader = new ParametersFileReader();
            Assert.True(reader.Open(path));
            var file = reader.Read();
            // Each of the two unusable parameters adds one message; only id 3 becomes an item.
            Assert.Equal(2, file.Messages.Count);
            Assert.Equal("4", file.Items.Single().Value);

            // A missing file makes Open return false rather than throw.
            Assert.False(new ParametersFileReader().Open(path + ".missing"));
            File.WriteAllText(path, "<parameters configuration='not a guid'/>");
            var bad = new ParametersFileReader();
            Assert.True(bad.Open(path));
            // Open succeeds; the bad GUID only surfaces when the header is parsed.
            Assert.Throws<ControllerTools.Common.ControllerToolsException>(() => bad.GetHeader());
            File.WriteAllText(path, "<settings/>");
            var other = new ParametersFileReader();
            Assert.True(other.Open(path));
            // Another root element yields no items rather than an error.
            Assert.Empty(other.Read().Items);
        }
    }
}
