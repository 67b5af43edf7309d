/*
 * Abstract base for protocols. Subclasses supply the two identifier bytes, and all of them share
 * the constants below.
 */
using System;

namespace ControllerTools.Common.Device
{
    public abstract class Protocol
    {
        public static readonly byte[] CONNECT_KEY =
        {
         0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
         0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        public const byte J1939MessageIndentifier = 0x00;

        public abstract Byte PacketId0 { get; protected set; }

        public abstract Byte PacketId1 { get; protected set; }
    }
}
