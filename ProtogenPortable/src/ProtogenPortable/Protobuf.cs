using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CsvHelper;
using datalogging;
using NLog;
using ProtoBuf;
using SharpKml.Base;
using SharpKml.Dom;

namespace ProtogenPortable
{
    /// <summary>
    /// Holds no instance fields; the logger and the three KML index fields are static, so every
    /// instance and every call share them.
    /// </summary>
    public class Protobuf
    {
        private static readonly Logger Log = LogManager.GetLogger("Protobuf");

        //The data log parser is only given the file as it comes from the CAN0
        //Add the date and time that the file was recieved, so we can calculate the PC time for each packet
        const int percentFindingParameters = 30;
        /// <summary>
        /// Rewrites a log file so that its first record carries the given date and time, and copies
        /// every later record byte for byte. The file is first copied to a temporary file, then
        /// rebuilt from that copy. fileTime must have a value.
        /// </summary>
        public void PrependDateTime(DateTime? fileTime, string file)
        {
            DataLogEntry data = new DataLogEntry();
            // GetTempFileName creates an empty file, so it is deleted first; File.Copy without the
            // overwrite flag would otherwise throw because the target exists.
            var extrafile = Path.GetTempFileName();

            File.Delete(extrafile);
            File.Copy(file, extrafile);
            try
            {
                // OpenWrite does not truncate an existing file, so deleting the original keeps
                // stale trailing bytes out when the new first record is shorter than the old one.
                File.Delete(file);

                using (var write = File.OpenWrite(file))
                {
                    using (var read = File.OpenRead(extrafile))
                    {
                        //Extract first packet from read
                        byte[] length = new byte[2];
                        read.Read(length, 0, 2);
                        // The ushort prefix limits a record to 65535 bytes, and it is read in the
                        // machine's byte order.
                        int intlength = BitConverter.ToUInt16(length, 0);
                        byte[] buffer = new byte[intlength];
                        read.Read(buffer, 0, intlength);
                        MemoryStream ms = new MemoryStream(buffer);

                        data = Serializer.Deserialize<DataLogEntry>(ms);

                        // The remainder is the file size minus the first record and its 2-byte
                        // prefix; for a 1000-byte file whose first record is 40 bytes, 958 bytes
                        // follow.
                        int rest = (int) read.Length - (intlength + 2);
                        byte[] restbuffer = new byte[rest];
                        read.Read(restbuffer, 0, rest);

                        //Set datetime in first packet
                        data.date = (uint)(fileTime.Value.Year << 9 | ((fileTime.Value.Month - 1) << 5) & 0x1E0 | fileTime.Value.Day & 0x1F);
                        // Time is stored as whole milliseconds since midnight, so 01:00:00 becomes
                        // 3600000. The date line above packs year << 9, (month - 1) << 5 and the
                        // day in the low five bits; month 12 and day 31 give 352 + 31 = 383 below
                        // the year bits.
                        data.time = (uint)fileTime.Value.TimeOfDay.TotalMilliseconds;

                        //Write first packet first in write
                        MemoryStream mssnd = new MemoryStream();
                        Serializer.Serialize(mssnd, data);
                        // The new record is laid out as the 2-byte length followed by the
                        // serialized bytes, the same framing the readers expect.
                        byte[] output = new byte[mssnd.Length+2];
                        byte[] lengthsnd = BitConverter.GetBytes((ushort) mssnd.Length);
                        Buffer.BlockCopy(lengthsnd, 0, output, 0, 2);
                        mssnd.Seek(0, SeekOrigin.Begin);
                        mssnd.Read(output, 2, (int) mssnd.Length);
                        // The rebuilt first record and the untouched remainder are joined so the
                        // file is written in one call.
                        byte[] filebuff = new byte[output.Length + restbuffer.Length];
                        Buffer.BlockCopy(output, 0, filebuff, 0, output.Length);
                        Buffer.BlockCopy(restbuffer, 0, filebuff, output.Length, restbuffer.Length);

                        write.Write(filebuff, 0, filebuff.Length);
                    }
                }
            }
            catch
            {
                // The file is put back from its copy, so a failed rewrite loses no log data.
                File.Copy(extrafile, file, true);
                // The temporary copy is removed only after it has been restored, and the exception
                // is rethrown so callers still see the failure.
                File.Delete(extrafile);
                throw;
            }
            // On success the temporary copy is no longer needed.
            File.Delete(extrafile);
        }

        /// <summary>
        /// Decodes one log stream and writes it as CSV, KML or both, depending on format ("CSV",
        /// "KML" or "BOTH", compared case-sensitively). Only when firstFile is set does the CSV get
        /// a header row, so several files can be appended to one CSV under a single header. KML
        /// segments are added to segmentList. The first entry's parameters decide the header
        /// columns and the KML indices.
        /// </summary>
        public void Deserialize(Stream stream, string format, DateTime? fileTime,
            IList<ControllerTools.Common.Parameters.ParameterCategory> parameterNames, bool firstFile, string filePath,
            string filePathOnDevice, ref List<KmlSegment> segmentList,
            IList<ControllerTools.DataLogging.DataLoggingId> dataLoggingOptions)
        {
            StringBuilder text = new StringBuilder();
            var first = true;
            var scales = new List<ParameterScale>();
            List<DataLogEntry> dataBuffer = new List<DataLogEntry>();
            KmlPoints points = new KmlPoints();
            // The CSV is written next to the source file with its extension changed to .csv.
            string filePathCSV = System.IO.Path.ChangeExtension(filePath, ".csv");
            string filePathKML = System.IO.Path.ChangeExtension(filePath, ".kml");

            // Each pass reads one length prefix and then exactly that many payload bytes.
            while (stream.Position < stream.Length)
            {
                //Read length marker for each log item
                byte[] length = new byte[2];
                stream.Read(length, 0, 2);
                int intlength = BitConverter.ToUInt16(length, 0);
                byte[] buffer = new byte[intlength];
                stream.Read(buffer, 0, intlength);

                // Each payload gets its own MemoryStream so the protobuf reader sees exactly one
                // record.
                MemoryStream ms = new MemoryStream(buffer);

                var data = new DataLogEntry();

                try
                {
                    data = Serializer.Deserialize<DataLogEntry>(ms);
                }
                catch (ProtoException e)
                {
                    // Entries decoded before the bad record are back-filled, rendered and written,
                    // so a corrupt tail still leaves output for everything before it; then the
                    // failure is reported with the decoded percentage from OutputError.
                    BackFillPreviousParameters(ref dataBuffer);
                    BackFillDateTime(ref dataBuffer);
                    dataBufferToString(ref dataBuffer, ref text, scales, ref points, filePathOnDevice, format);
                    Output(format, filePathCSV, ref segmentList, ref points, ref text);
                    throw new CorruptDataException(OutputError(stream.Position, stream.Length, filePathOnDevice));
                }
                catch (System.OverflowException e)
                {
                    // An overflow while decoding is handled the same way as a protobuf error:
                    // partial output first, then CorruptDataException.
                    BackFillPreviousParameters(ref dataBuffer);
                    BackFillDateTime(ref dataBuffer);
                    dataBufferToString(ref dataBuffer, ref text, scales, ref points, filePathOnDevice, format);
                    Output(format, filePathCSV, ref segmentList, ref points, ref text);
                    throw new CorruptDataException(OutputError(stream.Position, stream.Length, filePathOnDevice));
                }

                dataBuffer.Add(data);
            }

            // Parameters are back-filled before the header pass because that pass reads only the
            // first entry, which must already hold the widest parameter set.
            BackFillPreviousParameters(ref dataBuffer);

            foreach (var item in dataBuffer)
            {
                // The first flag limits the header work to the first entry; later entries pass
                // through this loop without effect.
                if (first)
                {
                    first = false;

                    // The three fixed time columns open the header only for the first file of a
                    // CSV.
                    if (("CSV" == format || "BOTH" == format) && firstFile)
                    {
                        text.AppendFormat("Date [UTC],Time [UTC],Uptime [ms]");
                    }
                    // Counts the parameters that searchParameters matches in KML mode; the count
                    // becomes the latitude, longitude and speed positions.
                    var item_index = 0;
                    if ("KML" == format || "BOTH" == format)
                    {

                        // In KML modes some entry of dataLoggingOptions must carry a latitude ID
                        // that parses as an integer, or this line throws.
                        int id_index =
                            int.Parse(
                                dataLoggingOptions.FirstOrDefault(x => x.latitudeId != null)
                                    .latitudeId);
                    }
                    // Header columns follow the order of the first entry's parameters, and every
                    // category tree is searched for each one.
                    foreach (var parameter in item.parameters)
                    {
                        foreach (var names in parameterNames)
                        {
                            searchParameters(names, parameter, format, firstFile, dataLoggingOptions, ref text, ref scales, ref item_index);
                        }
                    }

                    if (("CSV" == format || "BOTH" == format) && firstFile)
                    {
                        // Ends the header row.
                        text.AppendFormat("{0}", System.Environment.NewLine);
                    }
                }
            }

            // Date and time are back-filled after the header pass and before rendering, because
            // dataBufferToString starts its clock from the entries' date and time fields.
            BackFillDateTime(ref dataBuffer);

            dataBufferToString(ref dataBuffer, ref text, scales, ref points, filePathOnDevice, format);
            Output(format, filePathCSV, ref segmentList, ref points, ref text);

        }

        /// <summary>
        /// Decodes a stream into a temporary list, repairs that list and appends it to the caller's
        /// dataBuffer. Back-filling therefore touches only this stream's entries, and entries
        /// already in dataBuffer from earlier calls stay as they were. On a decode error the
        /// partial list is still appended before CorruptDataException is thrown.
        /// </summary>
        public void DeserializeDataOnly(Stream stream, ref List<DataLogEntry> dataBuffer, string filePathOnDevice)
        {
            List<DataLogEntry> dataBufferTemp = new List<DataLogEntry>();

            while (stream.Position < stream.Length)
            {
                //Read length marker for each log item
                byte[] length = new byte[2];
                stream.Read(length, 0, 2);
                int intlength = BitConverter.ToUInt16(length, 0);
                byte[] buffer = new byte[intlength];
                stream.Read(buffer, 0, intlength);

                MemoryStream ms = new MemoryStream(buffer);

                var data = new DataLogEntry();

                try
                {
                    data = Serializer.Deserialize<DataLogEntry>(ms);
                }
                catch (Exception e) when (e is OverflowException || e is ProtoException)
                {
                    FinishDeserialize(ref dataBuffer, ref dataBufferTemp);
                    throw new CorruptDataException(OutputError(stream.Position, stream.Length, filePathOnDevice));
                }

                dataBufferTemp.Add(data);
            }


            FinishDeserialize(ref dataBuffer, ref dataBufferTemp);
        }

        /// <summary>
        /// Runs parameter back-fill before date back-fill, then appends the repaired entries to the
        /// shared list.
        /// </summary>
        void FinishDeserialize(ref List<DataLogEntry> dataBuffer, ref List<DataLogEntry> dataBufferTemp)
        {
            BackFillPreviousParameters(ref dataBufferTemp);
            BackFillDateTime(ref dataBufferTemp);

            dataBuffer.AddRange(dataBufferTemp);
        }

        /// <summary>
        /// Writes a decoded entry list to filePath as CSV, reporting progress through
        /// ProgressChanged as a message and a percentage (10, then 30, then 30 up to under 100
        /// while rows are written). Columns follow the order in which parameter IDs first appear in
        /// data. When an ID occurs in several category trees, the last tree searched decides its
        /// name and scale.
        /// </summary>
        public void GenerateCSV(List<DataLogEntry> data, string filePath, IList<ControllerTools.Common.Parameters.ParameterCategory> parameterNames, Func<string, int, int> ProgressChanged)
        {
            ProgressChanged.Invoke("Generating CSV: Parsing decoded data", 10);
            // One pass over all entries collects each parameter ID once, in first-seen order.
            var allParams = FindAllParamsIdsWithHashMap(data);
            
            ProgressChanged.Invoke("Generating CSV: Getting parameter names", percentFindingParameters);
            // The ID list is copied so that allParams can be rebuilt with name, units and scale
            // filled in.
            var allParamsEdited = allParams.ToList();

            allParams = new List<ParameterMap>();
            //Clean up allParams
            foreach (var paramId in allParamsEdited)
            {
                var temp = new ParameterMap();
                temp.paramID = paramId.paramID;
                foreach (var names in parameterNames)
                {
                    searchParameterInfo(names, paramId.paramID, ref temp);
                }
                allParams.Add(temp);
            }

            // StreamWriter opened this way replaces any existing file rather than appending to it.
            using (var stream = new StreamWriter(filePath))
            {
                using (var csv = new CsvWriter(stream))
                {
                    WriteCsv(data, ProgressChanged, allParams, csv);
                }
            }

        }

        /// <summary>
        /// Writes the header and then one row per entry: date, time, uptime and one field per
        /// allParams column. A parameter missing from an entry repeats the last value remembered
        /// for its ID. An ID never seen yet gives an empty field, so every row has as many fields
        /// as the header.
        /// </summary>
        private void WriteCsv(List<DataLogEntry> data, Func<string, int, int> ProgressChanged, List<ParameterMap> allParams, CsvWriter csv)
        {
            WriteCsvHeader(allParams, csv);
            csv.NextRecord();
            DateTime currentTime = new DateTime();
            uint? initMillisecondOffset = 0;
            uint? prevMillisecondOffset = 0;
            uint? currMillisecondOffset = 0;
            List<datalogging.ParameterEntry> prevParameters = new List<datalogging.ParameterEntry>();
            //Write out the values for each entry
            var entry_index = 0;
            foreach (var entry in data)
            {
                // Progress is entry_index × 70 / count + 30; entry 50 of 100 reports 65. With no
                // entries the loop never runs, so the division is never reached.
                ProgressChanged.Invoke("Generating CSV...", entry_index*70/data.Count + percentFindingParameters);
                entry_index++;
                //This algorithm assumes that date and time will occur consecutively, fix is provided.

                //Get time and date for this entry
                var milliseconds = WriteEntrySpecificCsvColumns(csv, ref currentTime, ref initMillisecondOffset, entry);

                //Check for overflow situation
                if (entry.millisecond_offset < currMillisecondOffset)
                    prevParameters = new List<datalogging.ParameterEntry>(); //CLEAR PREVIOUS PARAM LIST ON OVERFLOW//
                // The offset is stored after the comparison so the next entry is checked against
                // this one. Starting from 0, the first entry can never trigger the clear, because
                // an unsigned offset is never below 0.
                currMillisecondOffset = entry.millisecond_offset;


                //For each column (parameter)
                foreach (var column in allParams)
                {
                    // The current entry's own value is preferred over the remembered one.
                    datalogging.ParameterEntry param = entry.parameters.Find(x => x.paramID == column.paramID);
                    if (param == null)
                    {
                        // Falls back to the last value remembered for this ID.
                        param = prevParameters.Find(x => x.paramID == column.paramID);
                        if (param == null)
                        {
                            //Only output a blank field
                            csv.WriteField("");
                            // A blank field is still written so later columns stay under their
                            // headers.
                            continue;
                        }
                    }

                    // The first time an ID shows up, its entry becomes the remembered value.
                    var prevParam = prevParameters.Find(x => x.paramID == param.paramID);
                    var prevParamChange = false;

                    if (prevParam == null)
                    {
                        prevParameters.Add(param);
                        prevParam = param;
                    }

                    //Do output for this parameter
                    decimal scale = column.scale;
                    // A scale of 0 is treated as 1 so outputValue never divides by zero.
                    if (scale == 0)
                    {
                        scale = 1;
                    }

                    // The first typed field that holds a value wins, tried in the order u32, s32,
                    // u64, s64, float, double; a u32 of 1234 with scale 10 gives 123.4.
                    decimal? value = null;
                    if (value == null) value = outputValue(param.u32_value, scale, ref prevParamChange); //Try unsigned 32bit INT
                    if (value == null) value = outputValue(param.s32_value, scale, ref prevParamChange); //Try signed 32bit INT
                    if (value == null) value = outputValue(param.u64_value, scale, ref prevParamChange); //Try unsigned 64bit INT
                    if (value == null) value = outputValue(param.s64_value, scale, ref prevParamChange); //Try signed 64bit INT
                    if (value == null) value = outputValue((decimal?)param.float_value, scale, ref prevParamChange); //Try float value
                    if (value == null) value = outputValue((decimal?)param.double_value, scale, ref prevParamChange); //Try double value

                    StringBuilder toWrite = new StringBuilder();
                    // Null values format as empty text, so only the bool, numeric or string field
                    // that is set shows up in the cell.
                    toWrite.AppendFormat("{0}{1}{2}", param.bool_value, value, param.string_value);
                    csv.WriteField(toWrite.ToString());

                    // Once a numeric value has been written, it replaces the remembered entry, so
                    // later gaps repeat the newest value.
                    if (prevParamChange)
                    {
                        prevParameters.Remove(prevParam);
                        prevParameters.Add(param);
                    }
                }
                csv.NextRecord();
            }
        }

        /// <summary>
        /// Positions within an entry's parameter list that the KML output reads for latitude,
        /// longitude and speed. They default to 0, 1 and 2 and are overwritten by searchParameters.
        /// Being static, they carry over between instances and calls.
        /// </summary>
        static int latitudeIndex = 0;
        static int longitudeIndex = 1;
        static int speedOverGroundIndex = 2;

        /// <summary>
        /// Writes the date, time and uptime cells of one row and returns the milliseconds elapsed
        /// since the last date/time stamp. When the entry carries both date and time, the clock is
        /// reset to them and the entry's offset becomes the new base. Every entry then adds its
        /// offset minus that base to the clock.
        /// </summary>
        private static uint? WriteEntrySpecificCsvColumns(CsvWriter csv, ref DateTime currentTime,
            ref uint? initMillisecondOffset, datalogging.DataLogEntry entry)
        {
            uint? milliseconds;
            if (entry.date != null && entry.time != null) //If there is a new date and time
            {
                // Unpacks the layout built in PrependDateTime: the year above bit 9, a 4-bit month
                // stored as month - 1 (stored 11 gives 12), and the day in the low five bits.
                int year = (int)entry.date >> 9;
                int month = (((int)entry.date >> 5) & 0xF) + 1;
                int day = (int)entry.date & 0x1F;
                var timeSpan = TimeSpan.FromMilliseconds(Convert.ToDouble(entry.time));
                currentTime = new DateTime(year, month, day, timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds, timeSpan.Milliseconds);
                initMillisecondOffset = entry.millisecond_offset;
            }
            milliseconds = entry.millisecond_offset - initMillisecondOffset;
            // Drops the sub-second part of the base time; with a base of 10:00:00.250 and 1500 ms
            // elapsed, the row shows 10:00:01.500.
            currentTime = currentTime.AddTicks(-(currentTime.Ticks % TimeSpan.TicksPerSecond)); //Make sure the time varies by whole milliseconds
            var newDateTime = currentTime.AddMilliseconds(Convert.ToDouble(milliseconds));
            // ToShortDateString follows the current culture, so the date format depends on the
            // machine.
            csv.WriteField(newDateTime.ToShortDateString());
            csv.WriteField(newDateTime.ToString("HH:mm:ss.fff")); // Date,Time and Uptime are the same for each parameter
            csv.WriteField(entry.millisecond_offset);
            return milliseconds;
        }

        /// <summary>
        /// Writes the three fixed columns and then one per parameter, in the same order WriteCsv
        /// uses for values. Each heading is "Name [units]", the bare name when there are no units,
        /// or "ParamID: n" when no name was found.
        /// </summary>
        private static void WriteCsvHeader(List<ParameterMap> allParams, CsvWriter csv)
        {
            //Write headers to CSV
            //Create/write top level titles
            csv.WriteField("Date");
            csv.WriteField("Time");
            csv.WriteField("Uptime [ms]");
            foreach (var parameter in allParams)
            {
                if (string.IsNullOrEmpty(parameter.name))
                {
                    csv.WriteField("ParamID: " + parameter.paramID);
                }
                else
                {
                    string name = parameter.name;
                    if (!string.IsNullOrEmpty(parameter.units))
                    {
                        name = name + " [" + parameter.units + "]";
                    }
                    csv.WriteField(name);
                }
            }
        }

        /// <summary>
        /// Tests each candidate ID from 0 to 65534 in ascending order against all entries, so the
        /// result is sorted by ID. Each candidate costs a full pass over every parameter of every
        /// entry.
        /// </summary>
        private List<ParameterMap> FindAllParamsIds(List<datalogging.DataLogEntry> data)
        {
            List<ParameterMap> allParams = new List<ParameterMap>();
            for (uint? paramId = 0; paramId < 65535; paramId++)
            {
                //Find all parameter IDs
                var foundId = data
                    .SelectMany(entry => entry.parameters, (entry, parameter) => new {entry, parameter})
                    .Where(i => i.parameter.paramID == paramId)
                    .Select(i => i.parameter.paramID).FirstOrDefault();

                if (foundId != null && !allParams.Any(x => x.paramID == foundId))
                {
                    allParams.Add(new ParameterMap() {paramID = foundId});
                }
            }
            return allParams;
        }
        /// <summary>
        /// Collects distinct IDs in a single pass. OrderedDictionary keeps insertion order, so the
        /// result lists IDs in the order they first appear.
        /// </summary>
        private List<ParameterMap> FindAllParamsIdsWithHashMap(List<datalogging.DataLogEntry> data)
        {
            OrderedDictionary hashMap = new OrderedDictionary();

            foreach (var entry in data)
            {
                foreach (var parameter in entry.parameters)
                {
                    if (!hashMap.Contains(parameter.paramID))
                    {
                        hashMap.Add(parameter.paramID, true);
                    }
                }
            }

            List<ParameterMap> allParams = new List<ParameterMap>();
            foreach (uint key in hashMap.Keys)
            {
                allParams.Add(new ParameterMap() { paramID = key });
            }

            return allParams;
        }
        /// <summary>
        /// Checks IDs 0 to 65534 in parallel, each against every parameter of every entry.
        /// ConcurrentBag gives no defined order, so the resulting column order is not sorted.
        /// </summary>
        private List<ParameterMap> FindAllParamsIdsParallelWithoutLinq(List<datalogging.DataLogEntry> data)
        {
            var allParams = new ConcurrentBag<ParameterMap>();
            Parallel.For(0, 65535, paramId =>
            {
                //Find all parameter IDs
                uint? foundId = null;
                foreach (var entry in data)
                {
                    foreach (var parameter in entry.parameters)
                    {
                        if ((long?)parameter.paramID == paramId)
                        {
                            foundId = (uint)paramId;
                        }
                    }
                }
                if (foundId != null && !allParams.Any(x => x.paramID == foundId))
                {
                    allParams.Add(new ParameterMap() { paramID = foundId });
                }
            });
            return allParams.ToList();
        }

        //Search inside the parameters datastructure and extract name and units
        private void searchParameterInfo(ControllerTools.Common.Parameters.ParameterCategory names, uint? paramId, ref ParameterMap paramMap)
        {
            // Searching categories, by calling this function recursively
            foreach (var category in names.Categories)
            {
                // Subcategories are searched before the category's own parameters, so when an ID
                // appears at both levels, the descriptor in the outer category overwrites the one
                // found deeper.
                searchParameterInfo(category, paramId, ref paramMap);
            }

            for (int i = 0; i < names.Parameters.Count; i++)
            {
                // A null ID can match no descriptor, so the scan stops.
                if (paramId == null)
                    break;
                if (names.Parameters.ElementAt(i).Id == paramId)
                {
                    paramMap.name = names.Parameters.ElementAt(i).Name;
                    // Units are only set when non-blank, so a later match without units keeps
                    // units already found.
                    if (!string.IsNullOrWhiteSpace(names.Parameters.ElementAt(i).Units))
                    {
                        paramMap.units = names.Parameters.ElementAt(i).Units;
                    }
                    // Only numeric descriptors give a scale; otherwise the map's scale stays as it
                    // was.
                    if (names.Parameters.ElementAt(i) is ControllerTools.Common.Parameters.NumericParameterDescriptor)
                    {
                        paramMap.scale =
                            ((ControllerTools.Common.Parameters.NumericParameterDescriptor) names.Parameters.ElementAt(i))
                                .ScaleFactor;
                    }
                }
            }


        }

        /// <summary>
        /// For one decoded parameter, searches a category tree and, on each matching descriptor,
        /// appends ",Name [Units]" to the header (CSV modes, first file only). In KML modes it
        /// stores paramIndex into the static latitude, longitude or speed index when the ID equals
        /// the configured one, and increments paramIndex on every match. So paramIndex equals the
        /// parameter's position in the entry only if each parameter of the first entry matches
        /// exactly once. Numeric descriptors add a ParameterScale.
        /// </summary>
        private void searchParameters(ControllerTools.Common.Parameters.ParameterCategory names, datalogging.ParameterEntry param, string format, bool firstFile, IList<ControllerTools.DataLogging.DataLoggingId> dataLoggingOptions, ref StringBuilder text, ref List<ParameterScale> scales, ref int paramIndex)
        {
            // Searching categories, by calling this function recursively
            foreach (var category in names.Categories)
            {
                searchParameters(category, param, format, firstFile, dataLoggingOptions, ref text, ref scales, ref paramIndex);
            }

            for (int i = 0; i < names.Parameters.Count; i++)
            {
                if (param.paramID == null)
                    break;
                if (names.Parameters.ElementAt(i).Id == param.paramID)
                {
                    if (("CSV" == format || "BOTH" == format) && firstFile)
                    {
                        text.AppendFormat(",{0}", names.Parameters.ElementAt(i).Name);
                        if (!string.IsNullOrWhiteSpace(names.Parameters.ElementAt(i).Units))
                        {
                            text.AppendFormat(" [{0}]", names.Parameters.ElementAt(i).Units);
                        }
                    }

                    if ("KML" == format || "BOTH" == format)
                    {
                        // Each of the three configured IDs must be present in some option and
                        // parse as an integer, or these comparisons throw.
                        if ((long?) param.paramID ==
                            int.Parse(
                                dataLoggingOptions.FirstOrDefault(x => x.latitudeId != null).latitudeId)
                            )
                        {
                            latitudeIndex = paramIndex;
                        }
                        if ((long?) param.paramID ==
                            int.Parse(
                                dataLoggingOptions.FirstOrDefault(x => x.longitudeId != null).longitudeId)
                            )
                        {
                            longitudeIndex = paramIndex;
                        }
                        if ((long?) param.paramID ==
                            int.Parse(
                                dataLoggingOptions.FirstOrDefault(x => x.speedOverGroundId != null)
                                    .speedOverGroundId)
                            )
                        {
                            speedOverGroundIndex = paramIndex;
                        }
                        paramIndex++;
                    }
                    if (names.Parameters.ElementAt(i) is ControllerTools.Common.Parameters.NumericParameterDescriptor)
                    {
                        ParameterScale scale = new ParameterScale();
                        scale.id = param.paramID.Value;
                        scale.scale =
                            ((ControllerTools.Common.Parameters.NumericParameterDescriptor) names.Parameters.ElementAt(i))
                                .ScaleFactor;
                        // A scale is added on every match, so one ID may have several;
                        // dataBufferToString uses the first.
                        scales.Add(scale);
                    }
                }
            }
        }

        /// <summary>
        /// Renders decoded entries into CSV text and KML points. Each entry's timestamp is computed
        /// as in WriteEntrySpecificCsvColumns, and every new date/time stamp is logged. CSV columns
        /// come from the widest entry seen so far, and gaps repeat remembered values. KML points
        /// read latitude, longitude and speed at the static indices set by searchParameters.
        /// </summary>
        private void dataBufferToString(ref List<DataLogEntry> dataBuffer, ref StringBuilder text, List<ParameterScale> scales, ref KmlPoints points, string filePathOnDevice, string format)
        {
            var currentTime = new DateTime();
            uint? initMillisecondOffset = 0;
            var first = true;
            var parameters = new List<datalogging.ParameterEntry>();

            var csv_non_empty_parameters_max = 0;

            List<ParameterMap> columnMap = new List<ParameterMap>();

            // Raw s64 latitude and longitude values are multiplied by this factor when points are
            // built below.
            double coordinateScale = 1e-16;

            foreach (var entry in dataBuffer)
            {
                if (entry.date != null && entry.time != null) //If there is a new date and time
                {
                    int year = (int)entry.date >> 9;
                    int month = (((int)entry.date >> 5) & 0xF) + 1;
                    int day = (int)entry.date & 0x1F;
                    var timeSpan = TimeSpan.FromMilliseconds(Convert.ToDouble(entry.time));
                    currentTime = new DateTime(year, month, day, timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds, timeSpan.Milliseconds);
                    initMillisecondOffset = entry.millisecond_offset;
                    Log.Info("File: {0}  Time Stamp: {1},{2}", filePathOnDevice, currentTime.ToShortDateString(), currentTime.ToLongTimeString());
                }
                //Get time and date for this entry
                uint? currentMilliseconds = entry.millisecond_offset - initMillisecondOffset;
                currentTime = currentTime.AddTicks(-(currentTime.Ticks % TimeSpan.TicksPerSecond)); //Make sure the time varies by whole milliseconds
                var newDateTime = currentTime.AddMilliseconds(Convert.ToDouble(currentMilliseconds));
                if ("CSV" == format || "BOTH" == format)
                {
                    text.AppendFormat("{0},{1},{2}", newDateTime.ToShortDateString(),
                        newDateTime.ToString("HH:mm:ss.fff"), entry.millisecond_offset);

                    // An entry with more parameters than any before rebuilds the column map in
                    // that entry's order and forgets remembered values, so rows before and after
                    // it may differ in width.
                    if (entry.parameters.Count > csv_non_empty_parameters_max)
                    {
                        csv_non_empty_parameters_max = entry.parameters.Count;
                        columnMap = new List<ParameterMap>();
                        parameters = new List<datalogging.ParameterEntry>();
                        //Create column map with index  / column id pairs
                        for (int i = 0; i < entry.parameters.Count; ++i)
                        {
                            var columnEntry = new ParameterMap()
                            {
                                column = i,
                                paramID = entry.parameters.ElementAt(i).paramID
                            };
                            columnMap.Add(columnEntry);
                        }
                    }

                    //For each column (parameter)
                    for (int column = 0; column < columnMap.Count; column++)
                    {
                        datalogging.ParameterEntry param = entry.parameters.Find(x => x.paramID == columnMap.ElementAt(column).paramID);
                        if (param == null)
                        {
                            param = parameters.Find(x => x.paramID == columnMap.ElementAt(column).paramID);
                            if (param == null)
                            {
                                // Unlike WriteCsv, an ID with no current or remembered value
                                // writes no field at all.
                                continue;
                            }
                        }

                        var prevParam = parameters.Find(x => x.paramID == param.paramID);
                        var prevParamChange = false;

                        if (prevParam == null)
                        {
                            parameters.Add(param);
                            prevParam = param;
                        }

                        // Takes the first scale recorded for the ID, or 1 when searchParameters
                        // found no numeric descriptor.
                        var scale = scales.Find(x=>x.id == param.paramID);
                        if (scale == null)
                        {
                            scale = new ParameterScale();
                            scale.scale = 1;
                        }

                        decimal? value = null;
                        if (value == null) value = outputValue(param.u32_value, scale.scale, ref prevParamChange); //Try unsigned 32bit INT
                        if (value == null) value = outputValue(param.s32_value, scale.scale, ref prevParamChange); //Try signed 32bit INT
                        if (value == null) value = outputValue(param.u64_value, scale.scale, ref prevParamChange); //Try unsigned 64bit INT
                        if (value == null) value = outputValue(param.s64_value, scale.scale, ref prevParamChange); //Try signed 64bit INT
                        if (value == null) value = outputValue((decimal?)param.float_value, scale.scale, ref prevParamChange); //Try float value
                        if (value == null) value = outputValue((decimal?)param.double_value, scale.scale, ref prevParamChange); //Try double value
                        // Argument 0 (the ID) is not used by the format string, so each cell is a
                        // comma followed by whichever of bool, value or string is set.
                        text.AppendFormat(",{1}{2}{3}", param.paramID, param.bool_value, value, param.string_value);

                        if (prevParamChange)
                        {
                            parameters.Remove(prevParam);
                            parameters.Add(param);
                        }
                    }
                    text.AppendFormat("{0}", System.Environment.NewLine);
                }

                if ("KML" == format || "BOTH" == format)
                {
                    Point point = new Point();
                    // Every entry must hold a parameter at the latitude and longitude indices with
                    // an s64 value, or building the point throws.
                    point.Coordinate = new Vector(entry.parameters.ElementAt(latitudeIndex).s64_value.Value * coordinateScale, entry.parameters.ElementAt(longitudeIndex).s64_value.Value * coordinateScale);
                    points.coordinates.Add(point);
                    points.time.Add(newDateTime.ToShortDateString() + " " + newDateTime.ToLongTimeString());
                    // Speed is kept as the raw u32; Output divides it by 1000 for km/h.
                    points.speed.Add(entry.parameters.ElementAt(speedOverGroundIndex).u32_value);
                }
            }

        }

        /// <summary>
        /// Returns value / scale, or null when value is null; 250 with scale 10 gives 25. has_value
        /// is only ever set to true here, never cleared, so it records whether any attempt in a
        /// chain found a value.
        /// </summary>
        private decimal? outputValue(decimal? value, decimal scale, ref bool has_value)
        {
            decimal? returnvalue = null;
            if (value != null)
            {
                returnvalue = value / scale;
                has_value = true; //If we write a value, the write back will cause issues
            }
            return returnvalue;
        }

        /// <summary>
        /// Appends the CSV text (AppendAllText creates the file if needed, so several calls build
        /// one CSV). For KML, it thins the points with Douglas-Peucker at tolerance 0.00001 and
        /// cuts them into segments of 20 points. Each segment after the first begins with the last
        /// point of the one before, so the lines join. Each segment carries start and end time plus
        /// min, max and average speed.
        /// </summary>
        private void Output(string format, string filePathCSV, ref List<KmlSegment> segmentList, ref KmlPoints points, ref StringBuilder text)
        {
            double minLatDelta = 0.00001;
            int segmentpointcount = 20;
            //Write out the file or files
            if ("CSV" == format || "BOTH" == format)
            {
                File.AppendAllText(filePathCSV, text.ToString());
            }
            if ("KML" == format || "BOTH" == format)
            {
                KmlPoints shrunkpoints = KmlShrink.DouglasPeuckerReduction(points, minLatDelta);
                KmlPoints pointsSegment = new KmlPoints();

                // pointcount counts points added since the last cut; the carried-over seed point
                // is not included.
                for (int pointcount = 0, index = 0; index < shrunkpoints.coordinates.Count; index++)
                {
                    pointsSegment.coordinates.Add(shrunkpoints.coordinates.ElementAt(index));
                    pointsSegment.time.Add(shrunkpoints.time.ElementAt(index));
                    pointsSegment.speed.Add(shrunkpoints.speed.ElementAt(index));
                    pointcount++;
                    // At the last point the segment size shrinks to the current count, so the
                    // final partial segment is closed too.
                    if (index == shrunkpoints.coordinates.Count - 1)
                    {
                        segmentpointcount = pointcount;
                    }
                    if (pointcount == segmentpointcount)
                    {
                        ExtendedData data = new ExtendedData();
                        CoordinateCollection coords = new CoordinateCollection();
                        int k;
                        // k is the index of the segment's last point. The first segment starts
                        // empty and closes at index 19 with k = 19; later segments hold the seed
                        // plus 20 points, so k = 20. With 25 points, the second segment closes at
                        // index 24 with five new points, and k = 5.
                        if (index == segmentpointcount - 1)
                        {
                            k = segmentpointcount - 1;
                        }
                        else
                        {
                            k = segmentpointcount;
                        }

                        //create kml data
                        Data dataTimeStart = new Data();
                        dataTimeStart.Name = "Time From:";
                        dataTimeStart.Value = pointsSegment.time.ElementAt(0);

                        Data dataTimeStop = new Data();
                        dataTimeStop.Name = "Time To:";
                        dataTimeStop.Value = pointsSegment.time.ElementAt(k);

                        Data dataSpeedMin = new Data();
                        dataSpeedMin.Name = "Min Speed:";
                        // Speeds are divided by 1000.0 and labelled km/h.
                        dataSpeedMin.Value = pointsSegment.speed.Min().Value / 1000.0 + " [km/h]";

                        Data dataSpeedMax = new Data();
                        dataSpeedMax.Name = "Max Speed:";
                        dataSpeedMax.Value = pointsSegment.speed.Max().Value / 1000.0 + " [km/h]";

                        Data dataSpeedAvg = new Data();
                        dataSpeedAvg.Name = "Avg Speed:";
                        // The sum is divided by the k + 1 points as integers before the division
                        // by 1000.0; speeds summing 10500 over 21 points give 500, shown as 0.5.
                        dataSpeedAvg.Value = pointsSegment.speed.Sum(x => Convert.ToInt32(x)) / (k + 1) / (1000.0) + " [km/h]";

                        data.AddData(dataTimeStart);
                        data.AddData(dataTimeStop);
                        data.AddData(dataSpeedMax);
                        data.AddData(dataSpeedMin);
                        data.AddData(dataSpeedAvg);


                        //create kml coord list for lseg
                        foreach (Point point in pointsSegment.coordinates)
                        {
                            coords.Add(new Vector(point.Coordinate.Latitude, point.Coordinate.Longitude));
                        }

                        //Add segment to list
                        KmlSegment kmlSeg = new KmlSegment();
                        kmlSeg.extendedData = data;
                        kmlSeg.coordsShrunk = coords;
                        segmentList.Add(kmlSeg);


                        //Get last point then reset
                        Point lastPoint = new Point();
                        // The segment's last point, time and speed seed the next segment.
                        lastPoint.Coordinate = new Vector(pointsSegment.coordinates.ElementAt(k).Coordinate.Latitude, pointsSegment.coordinates.ElementAt(k).Coordinate.Longitude);
                        var lastSpeed = pointsSegment.speed.ElementAt(k);
                        var lastTime = pointsSegment.time.ElementAt(k);
                        pointsSegment = new KmlPoints();
                        pointsSegment.coordinates.Add(lastPoint);
                        pointsSegment.time.Add(lastTime);
                        pointsSegment.speed.Add(lastSpeed);

                        // The reset leaves the seed point uncounted, which is why later segments
                        // hold one point more than segmentpointcount.
                        pointcount = 0;
                    }
                }
            }
        }
        /// <summary>
        /// Computes how much of the stream was consumed when decoding failed; position 4000 of
        /// 20000 gives 20.00%. The percentage goes into the message only when under 95% was decoded
        /// and the stream is longer than 10000 bytes; otherwise the message carries no percentage.
        /// </summary>
        private string OutputError(long position, long length, string path)
        {
            var percentDecoded = ((double)position / (double)length) * 100.0;
            Log.Debug("Corrupt data detected in {0}. {1}% was decoded.", path, percentDecoded);
            string messageOnlyForHighError = "";
            if (percentDecoded < 95 && length > 10000)
            {
                messageOnlyForHighError = Environment.NewLine + percentDecoded.ToString("n2") + "% of the file was decoded.";
            }
            return messageOnlyForHighError;
        }
        /// <summary>
        /// Gives the first entry a date and time derived from the first entry that has either. That
        /// entry's time minus the difference in millisecond offsets becomes the first entry's time:
        /// a stamp of 36000000 at offset 5000, with entry 0 at offset 2000, gives 35997000. The
        /// date is copied as is.
        /// </summary>
        private void BackFillDateTime(ref List<DataLogEntry> data)
        {
            // An empty list returns early because every later step reads entry 0.
            if (data.Count == 0)
            {
                return;
            }

            int backFillIndex = 0;

            for (int i = 0; i < data.Count; i++)
            {
                if (data.ElementAt(i).date != null || data.ElementAt(i).time != null)
                {
                    backFillIndex = i;
                    break;
                }
                if (i == data.Count - 1)
                {
                    Log.Debug("No datetime pushes in log.");
                }
            }

            // A stamped entry whose offset is below entry 0's means the counter restarted in
            // between, so no time can be derived and entry 0 is left alone.
            if (data.ElementAt(backFillIndex).millisecond_offset < data.ElementAt(0).millisecond_offset)
            {
                Log.Debug("Back fill error: power cycle between first datetime push and first file push.");
            }
            else
            {
                uint deltaByteTimestamp = (data.ElementAt(backFillIndex).millisecond_offset - data.ElementAt(0).millisecond_offset).Value;
                data.ElementAt(0).time = data.ElementAt(backFillIndex).time - deltaByteTimestamp;
                data.ElementAt(0).date = data.ElementAt(backFillIndex).date;
            }

        }
        /// <summary>
        /// Replaces the first entry's parameter list with the layout of the entry holding the most
        /// parameters (the earliest one on ties). Wherever entry 0 has its own value for an ID,
        /// that value takes the matching position. IDs of entry 0 that are missing from the widest
        /// entry are dropped and logged. As a result, entry 0 holds every column, with values
        /// carried back from later.
        /// </summary>
        private void BackFillPreviousParameters(ref List<DataLogEntry> data)
        {
            int backFillIndex = 0;
            var previousParamCount = 0;
            for (int i = 0; i < data.Count; i++)
            {

                if (data.ElementAt(i).parameters.Count > previousParamCount)
                {
                    previousParamCount = data.ElementAt(i).parameters.Count;
                    backFillIndex = i;
                }
            }

            // Nothing to do when entry 0 is already the widest, which also covers an empty list.
            if (backFillIndex == 0)
            {
                return;
            }

            //check for power cycle
            if (data.ElementAt(backFillIndex).millisecond_offset < data.ElementAt(0).millisecond_offset)
            {
                Log.Error("Back fill error: power cycle between first all parameters push and first file push.");
                return;
            }

            var backFillParams = new List<datalogging.ParameterEntry>();
            foreach (var parameter in data.ElementAt(backFillIndex).parameters)
            {
                backFillParams.Add(parameter);
            }

            foreach (var parameter in data.ElementAt(0).parameters)
            {
                // Positions come from the widest entry, so entry 0's own value lands at the same
                // index as in that entry.
                var insertIndex = data.ElementAt(backFillIndex).parameters.FindIndex(x => x.paramID == parameter.paramID);
                if ((0 <= insertIndex) && (insertIndex < backFillParams.Count))
                {
                    backFillParams[insertIndex] = parameter;
                }
                else
                {
                    Log.Error("Back fill error: Parameter ID {0} not found.", parameter.paramID);
                }
            }

            data[0].parameters = backFillParams;
        }
    }
}
