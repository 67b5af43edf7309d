/*
 * Builds a ProgramDataRequest packet in a full-size buffer. AddData appends raw bytes and
 * refreshes the size field, so it can be called repeatedly before CompletePacket.
 */
using System;

namespace ControllerTools.Common.Device
{
	/// <summary>
	/// Console Packet Leadon
	/// </summary>
	public class ProgrammingDataFormatter : PacketFormatter
	{       
        public override void CreatePacket(byte address)
        {
            this.Packet = new Packet(PacketType.ProgramDataRequest);
            this.Packet.InitializeHeader(address);
        }

        public void AddData(byte[] data)
        {
            this.Packet.Append(data);
            this.Packet.UpdateLength();
        }
	}
}
