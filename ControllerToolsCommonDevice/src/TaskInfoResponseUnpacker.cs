/*
 * Turns a task info response packet into a list of TaskInfo records. GetTaskInfoList checks the
 * packet type and reads a version byte, and it hands the payload to the FreeRTOS parser only when
 * that byte is 1; any other version gives an empty list. The parser reads a total tick count, then
 * 32-byte task records whose name fields point to zero-terminated ASCII strings stored after the
 * records.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ControllerTools.Common.Device
{
    public static class TaskInfoResponseUnpacker
    {
        public static List<TaskInfo> GetTaskInfoList(Packet packet)
        {
            ConfirmPacketType(packet);
            var segment = packet.GetPayload();
            
            // Gives an empty list when no byte is left in the backing array from the payload
            // start.
            if (segment.Array.Length - segment.Offset <= VersionOffset)
            {
                return new List<TaskInfo>();
            }

            var version = segment.Array[segment.Offset + VersionOffset];

            if (version == VersionFreeRTOS)
            {
                // All three indices are absolute: the payload start as base for name offsets, the
                // payload end, and the first byte after the version.
                return parseFreeRTOSTaskInfo(segment.Array, segment.Offset, segment.Offset + segment.Count, segment.Offset + VersionSize);
            }
            else
                return new List<TaskInfo>();
        }

        private static List<TaskInfo> parseFreeRTOSTaskInfo(byte[] data, int baseOffset, int length, int offset)
        {
            var taskInfoList = new List<TaskInfo>();

            // Without the 4-byte total tick count there is nothing to parse.
            if ( length - offset < 4 )
            {
                return taskInfoList;
            }

            // A total of zero makes every CpuUsage NaN or infinity rather than throwing.
            var totalCpuTicks = BitConverter.ToUInt32(data, offset);
            offset += 4;

            int endOffset = length;

            while (offset < endOffset)
            {
                if (endOffset - offset < FreeRTOSTaskInfoSize)
                {
                    break;
                }

                var taskInfo = new TaskInfo();

                // Stored name offsets count from the payload start, so the base is added.
                int nameOffset = BitConverter.ToInt32(data, offset + FreeRTOSTaskInfoNameOffset) + baseOffset;
                if (nameOffset < 0 || nameOffset > length)
                {
                    break;
                }

                int nameLength = Array.IndexOf(data, (byte) 0, nameOffset);
                if ( nameLength < 0 )
                {
                    nameLength = length;
                }
                nameLength -= nameOffset;

                // The lowest name offset seen marks where the records stop and the strings begin.
                // Example: with the payload at index 0, the records start at 5, after the version
                // byte and 4 tick bytes; a first name offset of 69 ends the loop after two
                // records, at 37 and then 69.
                if (nameOffset < endOffset)
                {
                    endOffset = nameOffset;
                }

                taskInfo.Handle = BitConverter.ToUInt32(data, offset);
                taskInfo.Name = Encoding.ASCII.GetString(data, nameOffset, nameLength);
                taskInfo.State = (TaskInfoState) data[offset + FreeRTOSTaskInfoStateOffset];
                taskInfo.Priority = (TaskInfoPriority) data[offset + FreeRTOSTaskInfoPriorityOffset];
                // CPU share as a fraction of total ticks, so 250 of 1000 gives 0.25.
                taskInfo.CpuUsage = (double) BitConverter.ToUInt32(data, offset + FreeRTOSTaskInfoCpuUsageOffset) / totalCpuTicks;
                // The stored 16-bit count is scaled by 4, so 100 gives 400.
                taskInfo.MinimumStackFree = BitConverter.ToInt16(data, offset + FreeRTOSTaskInfoMinStackFreeOffset) * FreeRTOSTaskInfoStackMultiplier;

                taskInfoList.Add(taskInfo);

                offset += FreeRTOSTaskInfoSize;
            }

            return taskInfoList;
        }

        private static void ConfirmPacketType(Packet packet)
        {
            if (packet == null)
            {
                throw new ArgumentNullException("packet");
            }

            if (packet.Type != PacketType.TaskInfoResponse)
            {
                throw new ArgumentException("Unexpected packet type found in the validation");
            }
        }

        /// <summary>
        /// Each record spans 32 bytes; the offsets below index into one record, with the handle at
        /// 0.
        /// </summary>
        private static readonly int FreeRTOSTaskInfoSize = 32;

        private static readonly int FreeRTOSTaskInfoNameOffset = 4;
        private static readonly int FreeRTOSTaskInfoStateOffset = 12;
        private static readonly int FreeRTOSTaskInfoPriorityOffset = 16;
        private static readonly int FreeRTOSTaskInfoCpuUsageOffset = 24;
        private static readonly int FreeRTOSTaskInfoMinStackFreeOffset = 28;

        private static readonly int FreeRTOSTaskInfoStackMultiplier = 4;

        private static readonly byte VersionOffset = 0;
        private static readonly int VersionSize = 1;

        private static readonly byte VersionFreeRTOS = 1;
    }
}
