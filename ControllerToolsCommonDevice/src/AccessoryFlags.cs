/*
 * Bit flags for a device's accessories, combined with bitwise OR and held in the low 24 bits of an
 * int. Bits 0 to 2 name link types, bits 3 to 15 are reserved, and bits 16 to 23 are user bits.
 */
using System;

namespace ControllerTools.Common.Device
{
    [Flags]
    public enum AccessoryFlags
    {
        /// <summary>
        /// Zero means no flag is set; test a single flag with a bitwise AND against its value.
        /// </summary>
        None        = 0,
        PowerLineCommunication  = (1 <<  0),
        Bluetooth               = (1 <<  1),
        Wifi                    = (1 <<  2),
        Reserved4               = (1 <<  3),
        Reserved5               = (1 <<  4),
        Reserved6               = (1 <<  5),
        Reserved7               = (1 <<  6),
        Reserved8               = (1 <<  7),
        Reserved9               = (1 <<  8),
        Reserved10              = (1 <<  9),
        Reserved11              = (1 << 10),
        Reserved12              = (1 << 11),
        Reserved13              = (1 << 12),
        Reserved14              = (1 << 13),
        Reserved15              = (1 << 14),
        Reserved16              = (1 << 15),
        /// <summary>
        /// User bits start at bit 16, so User1 is 65536.
        /// </summary>
        User1                   = (1 << 16),
        User2                   = (1 << 17),
        User3                   = (1 << 18),
        User4                   = (1 << 19),
        User5                   = (1 << 20),
        User6                   = (1 << 21),
        User7                   = (1 << 22),
        User8                   = (1 << 23),
    }
}
