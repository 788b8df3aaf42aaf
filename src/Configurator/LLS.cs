/*
 * Declares the fixed-size byte layouts that are exchanged with the sensor: an 84-byte LLS frame
 * buffer, plus 64-byte records for the passport, the configuration, the free text and the measure
 * page. It also declares the enums that rate and send-mode bytes map to. Other code reaches these
 * fields by byte offset or through Module1 helpers.
 */
using System.Runtime.InteropServices;

namespace LLS
{
    // 3 header bytes, 70 data bytes, CRC at 73, data length at 74, total length at 75, cursor at 76.
    [StructLayout(LayoutKind.Sequential, Size = 84)]
    internal unsafe struct LLSMessage
    {
        public fixed byte raw[84];
    }
}

namespace LLS_Structs
{
    /// <summary>
    /// MainForm fills its rate lists from codes 1 to 10 and shows code c at list index c - 1. A
    /// code that Module1.ByteToPortRate maps to Unknown leaves no selection.
    /// </summary>
    internal enum PortStandardRate
    {
        Rate1200,
        Rate2400,
        Rate4800,
        Rate7200,
        Rate9600,
        Rate14400,
        Rate19200,
        Rate38400,
        Rate57600,
        Rate115200,
        Unknown
    }

    internal enum DataSendMode
    {
        OnRequest,
        Periodic,
        Unknown
    }

    // The passport.
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    internal unsafe struct GenInfo
    {
        [FieldOffset(0)] public fixed sbyte model[16];
        [FieldOffset(16)] public fixed sbyte serial[16];
        /// <summary>
        /// TSensor_t.ReadPassport compares this byte with GenInfo_CalcCrc, and WritePassport
        /// recomputes it before sending.
        /// </summary>
        [FieldOffset(32)] public byte crc;
        [FieldOffset(36)] public fixed sbyte version[24];
    }

    // The configuration.
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    internal struct Parameters
    {
        [FieldOffset(0)] public byte address;
        [FieldOffset(1)] public byte rate;
        [FieldOffset(2)] public byte interval;
        [FieldOffset(3)] public byte mode;
        /// <summary>
        /// The configuration's last byte is its CRC, which ReadParams checks and WriteParams
        /// recomputes.
        /// </summary>
        [FieldOffset(63)] public byte crc;
    }

    [StructLayout(LayoutKind.Sequential, Size = 64)]
    internal unsafe struct SpecInfo
    {
        public fixed sbyte text[64];
    }

    // The current measure page.
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    internal unsafe struct AuxilaryData
    {
        public fixed byte data[64];
    }
}
