using System.Runtime.InteropServices;

namespace Term_Firm
{
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    internal unsafe struct FileCaption_t
    {
        public fixed byte raw[64];
    }

    // Size at 0, loaded flag at 8, encrypted flag at 9, stored CRC at 10, data pointer at 16.
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal unsafe struct Code_t
    {
        public fixed byte raw[24];
    }

    // The caption, then the code at 64.
    [StructLayout(LayoutKind.Sequential)]
    internal struct FirmWare_t
    {
        public FileCaption_t caption;
        public Code_t code;
    }
}

namespace ST_Boot
{
    // The loader's state; its status byte is at 85.
    [StructLayout(LayoutKind.Sequential, Size = 88)]
    internal unsafe struct ST_Loader
    {
        public fixed byte raw[88];
    }

    internal unsafe struct ST_PortSettings
    {
        public COM_Port.COMPort* port;
    }
}
