/*
 * Builds length-prefixed protobuf log files in the temp folder, stamps them with a start time
 * through PrependDateTime, and checks the decoders that turn them into CSV rows, KML track
 * segments or raw entry lists. LogFile, Names and Gps share one set of parameter ids (100, 101,
 * 102 and 7), so the descriptors and GPS mapping match every generated record. The last test runs
 * the Douglas-Peucker reduction directly on a hand-built track.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ControllerTools.Common.Parameters;
using ControllerTools.DataLogging;
using datalogging;
using ProtoBuf;
using ProtogenPortable;
using SharpKml.Base;
using SharpKml.Dom;
using Xunit;

namespace ControllerTools.Tests
{
    public class DataLogTests
    {
        /// <summary>
        /// Fixed-point scale for coordinates: one degree is 10^16 raw units, so 45 * Degree +
        /// Degree / 1000 stands for 45.001 degrees.
        /// </summary>
        const long Degree = 10000000000000000L;

        /// <summary>
        /// Frames one entry as a two-byte length in BitConverter byte order followed by the
        /// protobuf body, which is the layout the decoders read record by record.
        /// </summary>
        static byte[] Record(DataLogEntry entry)
        {
            using (var stream = new MemoryStream())
            {
                Serializer.Serialize(stream, entry);
                var body = stream.ToArray();
                return BitConverter.GetBytes((ushort)body.Length).Concat(body).ToArray();
            }
        }

        /// <summary>
        /// Record i has uptime 1000 * (i + 1) ms, latitude rising 0.001 degree per record,
        /// longitude alternating between 7.00 and 7.01 degrees, speed 36000 + 1000 * i and
        /// temperature 215 + i; for example, i = 1 gives 2000, 45.001, 7.01, 37000 and 216.
        /// </summary>
        public static string LogFile(int count)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
            var bytes = new List<byte>();
            for (int i = 0; i < count; i++)
            {
                var entry = new DataLogEntry { millisecond_offset = (uint)(1000 * (i + 1)) };
                entry.parameters.Add(new ParameterEntry { paramID = 100, s64_value = 45 * Degree + i * Degree / 1000 });
                entry.parameters.Add(new ParameterEntry { paramID = 101, s64_value = 7 * Degree + (i % 2) * Degree / 100 });
                entry.parameters.Add(new ParameterEntry { paramID = 102, u32_value = (uint)(36000 + 1000 * i) });
                entry.parameters.Add(new ParameterEntry { paramID = 7, s32_value = 215 + i });
                bytes.AddRange(Record(entry));
            }
            File.WriteAllBytes(path, bytes.ToArray());
            return path;
        }

        static List<ParameterCategory> Names()
        {
            var root = new ParameterCategory { Name = "Parameters" };
            root.Parameters.Add(new NumericParameterDescriptor(NumericParameterType.Signed64Bit, 100, "Latitude"));
            root.Parameters.Add(new NumericParameterDescriptor(NumericParameterType.Signed64Bit, 101, "Longitude"));
            root.Parameters.Add(new NumericParameterDescriptor(NumericParameterType.Unsigned32Bit, 102, "Speed"));
            // Only temperature has a Scale and Units, so the header shows "Temperature [C]" and
            // raw 216 prints as 21.6, while the other columns stay raw.
            root.Parameters.Add(new NumericParameterDescriptor(NumericParameterType.Signed32Bit, 7, "Temperature") { Scale = 1, Units = "C" });
            return new List<ParameterCategory> { root };
        }

        /// <summary>
        /// Maps GPS roles to the ids as strings so that Deserialize can build KML coordinates and
        /// speeds from parameters 100, 101 and 102.
        /// </summary>
        static readonly List<DataLoggingId> Gps = new List<DataLoggingId>
        {
            new DataLoggingId { Option = "gps", latitudeId = "100", longitudeId = "101", speedOverGroundId = "102" }
        };

        [Fact]
        public void DecodesALogToCsvAndKmlSegments()
        {
            var log = LogFile(5);
            var protobuf = new Protobuf();
            // The expected rows put the first record at this prepended time and each later record
            // 1000 ms on, so record 1 reads 13:05:31.
            protobuf.PrependDateTime(new DateTime(2024, 3, 10, 13, 5, 30), log);

            var segments = new List<KmlSegment>();
            using (var stream = File.OpenRead(log))
            {
                protobuf.Deserialize(stream, "BOTH", null, Names(), true, log, "/logs/1.log", ref segments, Gps);
            }

            // With "BOTH", the CSV is written beside the log with a .csv extension; one header
            // plus five records makes six lines.
            var lines = File.ReadAllLines(Path.ChangeExtension(log, ".csv"));
            Assert.Equal("Date [UTC],Time [UTC],Uptime [ms],Latitude,Longitude,Speed,Temperature [C]", lines[0]);
            Assert.Equal(6, lines.Length);
            Assert.EndsWith(",13:05:31.000,2000,450010000000000000,70100000000000000,37000,21.6", lines[2]);

            var segment = segments.Single();
            // The zigzag in longitude keeps each point off the line between its neighbours, so the
            // reduction keeps all five.
            Assert.Equal(5, segment.coordsShrunk.Count);
            // 45 * Degree + 4 * Degree / 1000, divided back by Degree, is 45.004.
            Assert.Equal(45.004, segment.coordsShrunk[4].Latitude, 9);
            var data = segment.extendedData.Data.ToDictionary(d => d.Name, d => d.Value);
            var last = new DateTime(2024, 3, 10, 13, 5, 34);
            Assert.Equal(last.ToShortDateString() + " " + last.ToLongTimeString(), data["Time To:"]);
            // Raw speeds 36000 to 40000 are shown as 36 and 40 km/h.
            Assert.Equal("36 [km/h]", data["Min Speed:"]);
            Assert.Equal("40 [km/h]", data["Max Speed:"]);
        }

        [Fact]
        public void DecodesDataOnlyThenWritesCsv()
        {
            var log = LogFile(3);
            var written = File.ReadAllBytes(log);
            // A null start time must throw and leave the file byte-for-byte as written.
            Assert.Throws<InvalidOperationException>(() => new Protobuf().PrependDateTime(null, log));
            Assert.Equal(written, File.ReadAllBytes(log));
            new Protobuf().PrependDateTime(new DateTime(2024, 3, 10, 13, 5, 30), log);
            var entries = new List<DataLogEntry>();
            using (var stream = File.OpenRead(log))
            {
                new Protobuf().DeserializeDataOnly(stream, ref entries, "/logs/2.log");
            }

            Assert.Equal(3, entries.Count);
            // The packed date holds the year from bit 9, the month from bit 5 and the day in the
            // low bits; March is expected as 2.
            Assert.Equal((uint)(2024 << 9 | 2 << 5 | 10), entries[0].date);
            // 13:05:30 is 47130 seconds after midnight, stored here in milliseconds.
            Assert.Equal(47130000u, entries[0].time);

            var csv = Path.ChangeExtension(log, ".csv");
            var progress = new List<int>();
            new Protobuf().GenerateCSV(entries, csv, Names(), (text, percent) => { progress.Add(percent); return 0; });
            var lines = File.ReadAllLines(csv);
            Assert.Equal("Date,Time,Uptime [ms],Latitude,Longitude,Speed,Temperature [C]", lines[0]);
            Assert.EndsWith(",13:05:32.000,3000,450020000000000000,70000000000000000,38000,21.7", lines[3]);
            Assert.Equal(10, progress.First());
        }

        [Fact]
        public void CorruptRecordsRaiseCorruptDataException()
        {
            var log = LogFile(2);
            // Appends a record whose length prefix says 2 and whose body starts with 0x0F, a
            // protobuf tag with wire type 7, which protobuf does not define.
            File.WriteAllBytes(log, File.ReadAllBytes(log).Concat(new byte[] { 2, 0, 0x0F, 0 }).ToArray());
            var entries = new List<DataLogEntry>();
            using (var stream = File.OpenRead(log))
            {
                Assert.Throws<CorruptDataException>(() => new Protobuf().DeserializeDataOnly(stream, ref entries, "/logs/3.log"));
            }
            // The two good records stay in the list even though decoding then throws.
            Assert.Equal(2, entries.Count);

            var segments = new List<KmlSegment>();
            using (var stream = File.OpenRead(log))
            {
                Assert.Throws<CorruptDataException>(() => new Protobuf().Deserialize(stream, "CSV", null, Names(), true, log, "/logs/3.log", ref segments, Gps));
            }
        }

        static Point At(double latitude, double longitude)
        {
            return new Point { Coordinate = new Vector(latitude, longitude) };
        }

        [Fact]
        public void DouglasPeuckerDropsPointsOnTheLineAndKeepsTheRest()
        {
            var track = new KmlPoints();
            foreach (var point in new[] { At(0, 0), At(1, 1), At(2, 2), At(3, 0) })
            {
                track.coordinates.Add(point);
                track.time.Add("t");
                track.speed.Add(1);
            }

            // Measured from the line (0,0)-(3,0), the point (2,2) is farthest, so it stays; (1,1)
            // lies on (0,0)-(2,2) and is dropped, leaving latitudes 0, 2 and 3, with the speed
            // list trimmed to match.
            var reduced = KmlShrink.DouglasPeuckerReduction(track, 0.001);
            Assert.Equal(new[] { 0.0, 2.0, 3.0 }, reduced.coordinates.Select(p => p.Coordinate.Latitude).ToArray());
            Assert.Equal(3, reduced.speed.Count);
            track.coordinates.RemoveRange(2, 2);
            // With only two points left, both end points are kept.
            Assert.Equal(2, KmlShrink.DouglasPeuckerReduction(track, 0.001).coordinates.Count);
        }
    }
}
