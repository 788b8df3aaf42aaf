/*
 * Managed mirrors of the Win32 serial-port structures DCB, COMMTIMEOUTS and OVERLAPPED, laid out
 * sequentially to match what the kernel32 calls read and write. Empty structs stand for handles
 * and records that are passed only by pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace Configurator
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct _DCB
    {
        public uint DCBlength;
        public uint BaudRate;
        /// <summary>
        /// Holds the DCB's packed bit fields as one 32-bit value; COMPort keeps whatever
        /// GetCommState returned.
        /// </summary>
        public uint Flags;
        public ushort wReserved;
        public ushort XonLim;
        public ushort XoffLim;
        public byte ByteSize;
        public byte Parity;
        public byte StopBits;
        public sbyte XonChar;
        public sbyte XoffChar;
        public sbyte ErrorChar;
        public sbyte EofChar;
        public sbyte EvtChar;
        public ushort wReserved1;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct _COMMTIMEOUTS
    {
        /// <summary>
        /// COMPort.Read sets only the total constant, so a read ends after that many milliseconds
        /// or once all requested bytes arrive.
        /// </summary>
        public uint ReadIntervalTimeout;
        public uint ReadTotalTimeoutMultiplier;
        public uint ReadTotalTimeoutConstant;
        public uint WriteTotalTimeoutMultiplier;
        public uint WriteTotalTimeoutConstant;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct _OVERLAPPED
    {
        public UIntPtr Internal;
        public UIntPtr InternalHigh;
        public uint Offset;
        public uint OffsetHigh;
        /// <summary>
        /// Signalled when the overlapped operation finishes; COMPort reuses one manual-reset event
        /// for both reads and writes.
        /// </summary>
        public void* hEvent;
    }

    internal struct _COMSTAT
    {
    }

    internal struct _SECURITY_ATTRIBUTES
    {
    }

    internal struct HINSTANCE__
    {
    }

    internal struct _s__ThrowInfo
    {
    }
}

namespace std
{
    // The C++ runtime's output and input streams; only pointers to them are passed on.
    internal struct ostream
    {
    }

    internal struct istream
    {
    }
}
