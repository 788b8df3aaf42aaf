/*
 * Supports a Windows Forms configurator that talks to devices over a serial port. It imports Win32
 * and C runtime functions and reaches each native block (serial port, queues, LLS message,
 * firmware image, sensor, port notifier) through a raw pointer and fixed byte offsets, not
 * declared fields. The serial port keeps a read queue and a write queue, each guarded by its own
 * mutex, which callers fill or drain while the reader and writer thread handles stored in the port
 * block are suspended and resumed around them. Firmware images get a CRC32 header, are
 * TEA-encrypted and are streamed as a 64-byte caption followed by the code bytes, while a block
 * loader writes and verifies byte arrays on the target in blocks of up to 256 bytes. LLS messages
 * and parameter blocks carry an 8-bit CRC, and text fields move between Windows-1251 bytes and
 * .NET strings.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Windows.Forms;

namespace Configurator
{
    internal unsafe partial class Module1
    {
        /// <summary>
        /// ResumeThread and SuspendThread return the thread's previous suspend count, and a thread
        /// runs only when that count is back at zero, so every SuspendThread below is paired with
        /// one ResumeThread.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "ResumeThread", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static uint ResumeThread(void* _Thread);

        [DllImport("kernel32.dll", EntryPoint = "SuspendThread", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static uint SuspendThread(void* _Thread);

        [DllImport("msvcrt.dll", EntryPoint = "malloc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static void* @new(uint _Size);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static int CloseHandle(void* hObject);

        [DllImport("kernel32.dll", EntryPoint = "ReleaseMutex", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static int ReleaseMutex(void* hHandle);

        [DllImport("kernel32.dll", EntryPoint = "PurgeComm", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static int PurgeComm(void* hFile, uint dwFlags);

        [DllImport("kernel32.dll", EntryPoint = "WaitCommEvent", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static int WaitCommEvent(void* hFile, uint* lpEvtMask, _OVERLAPPED* lpOverlapped);

        [DllImport("kernel32.dll", EntryPoint = "WaitForMultipleObjects", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static uint WaitForMultipleObjects(uint nCount, void** lpHandles, int bWaitAll, uint dwMilliseconds);

        /// <summary>
        /// Every failed, timed-out or abandoned mutex wait below reaches this call with two null
        /// pointers, so no exception object or type information is passed.
        /// </summary>
        [DllImport("msvcrt.dll", EntryPoint = "_CxxThrowException", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static void _CxxThrowException(void* pExceptionObject, _s__ThrowInfo* pThrowInfo);

        [DllImport("msvcrt.dll", EntryPoint = "_hypot", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static double _hypot(double _X, double _Y);

        [DllImport("kernel32.dll", EntryPoint = "SetCommMask", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static int SetCommMask(void* hFile, uint dwEvtMask);

        [DllImport("kernel32.dll", EntryPoint = "CreateEventW", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static void* CreateEventW(_SECURITY_ATTRIBUTES* lpEventAttributes, int bManualReset, int bInitialState, char* lpName);

        [DllImport("kernel32.dll", EntryPoint = "CreateSemaphoreW", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static void* CreateSemaphoreW(_SECURITY_ATTRIBUTES* lpSemaphoreAttributes, int lInitialCount, int lMaximumCount, char* lpName);

        [DllImport("kernel32.dll", EntryPoint = "ResetEvent", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static int ResetEvent(void* hEvent);

        [DllImport("msvcrt.dll", EntryPoint = "free", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static void delete(void* _Ptr);

        [DllImport("kernel32.dll", EntryPoint = "GetLastError", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static uint GetLastError();

        /// <summary>
        /// clock returns ticks since process start; the code divides tick differences by 1000,
        /// which matches the msvcrt rate of 1000 ticks per second.
        /// </summary>
        [DllImport("msvcrt.dll", EntryPoint = "clock", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static int clock();

        [DllImport("kernel32.dll", EntryPoint = "ReleaseSemaphore", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static int ReleaseSemaphore(void* hSemaphore, int lReleaseCount, int* lpPreviousCount);

        [DllImport("kernel32.dll", EntryPoint = "GetOverlappedResult", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static int GetOverlappedResult(void* hFile, _OVERLAPPED* lpOverlapped, uint* lpNumberOfBytesTransferred, int bWait);

        [DllImport("msvcrt.dll", EntryPoint = "free", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static void DeleteArray(void* _Ptr);

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static void* CreateFileW(char* lpFileName, uint dwDesiredAccess, uint dwShareMode, _SECURITY_ATTRIBUTES* lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, void* hTemplateFile);

        [DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static int ReadFile(void* hFile, void* lpBuffer, uint nNumberOfBytesToRead, uint* lpNumberOfBytesRead, _OVERLAPPED* lpOverlapped);

        [DllImport("msvcrt.dll", EntryPoint = "wcstol", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static int wcstol(char* _String, char** _EndPtr, int _Radix);

        [DllImport("kernel32.dll", EntryPoint = "Sleep", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static void Sleep(uint dwMilliseconds);

        [DllImport("kernel32.dll", EntryPoint = "TerminateThread", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static int TerminateThread(void* hThread, uint dwExitCode);

        [DllImport("msvcrt.dll", EntryPoint = "_errno", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static int* _errno();

        [DllImport("kernel32.dll", EntryPoint = "SetCommTimeouts", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static int SetCommTimeouts(void* hFile, _COMMTIMEOUTS* lpCommTimeouts);

        [DllImport("kernel32.dll", EntryPoint = "SetCommState", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static int SetCommState(void* hFile, _DCB* lpDCB);

        [DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static int WriteFile(void* hFile, void* lpBuffer, uint nNumberOfBytesToWrite, uint* lpNumberOfBytesWritten, _OVERLAPPED* lpOverlapped);

        [DllImport("kernel32.dll", EntryPoint = "SetEvent", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static int SetEvent(void* hEvent);

        [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static uint WaitForSingleObject(void* hHandle, uint dwMilliseconds);

        [DllImport("kernel32.dll", EntryPoint = "GetCommState", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static int GetCommState(void* hFile, _DCB* lpDCB);

        [DllImport("kernel32.dll", EntryPoint = "ClearCommError", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static int ClearCommError(void* hFile, uint* lpErrors, _COMSTAT* lpStat);

        [DllImport("msvcrt.dll", EntryPoint = "malloc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static void* NewArray(uint _Size);

        [DllImport("msvcrt.dll", EntryPoint = "memmove", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static void* memmove(void* _Dst, void* _Src, uint _Size);

        [DllImport("kernel32.dll", EntryPoint = "CreateMutexW", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static void* CreateMutexW(_SECURITY_ATTRIBUTES* lpMutexAttributes, int bInitialOwner, char* lpName);

        [DllImport("kernel32.dll", EntryPoint = "SetupComm", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static int SetupComm(void* hFile, uint dwInQueue, uint dwOutQueue);

        /// <summary>
        /// Thiscall entry into the C++ runtime: _This is the stream object and _Count is 64 bits
        /// wide, so the uint sizes passed by callers widen without loss.
        /// </summary>
        [DllImport("msvcp140.dll", EntryPoint = "?write@?$basic_ostream@DU?$char_traits@D@std@@@std@@QAEAAV12@PBD_J@Z", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static std.ostream* OstreamWrite(std.ostream* _This, sbyte* _Str, long _Count);

        [DllImport("msvcp140.dll", EntryPoint = "?read@?$basic_istream@DU?$char_traits@D@std@@@std@@QAEAAV12@PAD_J@Z", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static std.istream* IstreamRead(std.istream* _This, sbyte* _Str, long _Count);

        /// <summary>
        /// LoadLibraryW and FreeLibrary are used as a pair; UnloadLibrary passes the module handle
        /// held in the library field.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryW", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static HINSTANCE__* LoadLibraryW(char* lpLibFileName);

        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static int FreeLibrary(HINSTANCE__* hLibModule);

        /// <summary>
        /// srand seeds rand for the whole process; FirmWare_Load reseeds it from clock before each
        /// draw.
        /// </summary>
        [DllImport("msvcrt.dll", EntryPoint = "srand", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static void srand(uint _Seed);

        [DllImport("msvcrt.dll", EntryPoint = "rand", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static int rand();

        [DllImport("msvcrt.dll", EntryPoint = "strncpy", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        [MethodImpl(MethodImplOptions.Unmanaged)]
        [SuppressUnmanagedCodeSecurity]
        internal extern unsafe static sbyte* strncpy(sbyte* _Dest, sbyte* _Source, uint _Count);

        // CRC32 (polynomial 0x04C11DB7) over 32-bit words, most significant byte first.
        internal static uint Crc32Calc(byte* p, uint len, uint init, bool finalxor)
        {
            // crc starts from init so calls can be chained: FirmWare_Crc passes the caption result
            // in as the init of the code CRC.
            uint crc = init;
            if (0u < len)
            {
                // word points at byte 3 of the first word and t walks down to byte 0, so on
                // little-endian memory each uint is fed from its top byte to its bottom byte, and
                // each byte from bit 7 to bit 0.
                byte* word = p + 3;
                // len is rounded up to whole words: len 4 gives 1 word, but len 5 gives ((5 - 1)
                // >> 2) + 1 = 2 words, so 8 bytes are read; Code_Crc therefore passes only sizes
                // that are multiples of 4.
                uint words = ((len - 1u) >> 2) + 1u;
                do
                {
                    byte* t = word;
                    for (uint k = 4u; k > 0u; k--)
                    {
                        uint data = *t;
                        for (uint mask = 128u; mask != 0u; mask >>= 1)
                        {
                            // The bit shifted out of the register is compared with the current
                            // data bit, and when they differ the polynomial is folded into the
                            // shifted register.
                            uint top = crc & 0x80000000u;
                            crc <<= 1;
                            if ((mask & data) != 0u)
                                top ^= 0x80000000u;
                            if (top != 0u)
                                crc ^= 0x04C11DB7u;
                        }
                        t--;
                    }
                    word += 4;
                    words--;
                } while (words > 0u);
            }
            // finalxor is applied once, after all words; FileCaption_Crc and Code_Crc pass false,
            // so a chained CRC is carried unmodified from one step to the next.
            if (finalxor)
                crc ^= 0xF5DC63A2u;
            return crc;
        }

        // TEA, 32 rounds, on the 64-bit block at word offset ofs.
        internal static void TeaEncryptBlock(uint* v, ushort ofs, uint* k)
        {
            // ofs counts 32-bit words, so the block is words ofs and ofs + 1, that is bytes 4 *
            // ofs to 4 * ofs + 7, and it is overwritten in place.
            uint* p = v + ofs;
            uint v0 = p[0];
            uint v1 = p[1];
            uint sum = 0u;
            uint k0 = k[0], k1 = k[1], k2 = k[2], k3 = k[3];
            for (uint n = 32u; n > 0u; n--)
            {
                // Standard TEA: sum advances by 0x9E3779B9 before each of the 32 rounds, v0 is
                // mixed using k0 and k1, and v1 using k2 and k3.
                sum += 0x9E3779B9u;
                v0 += ((v1 << 4) + k0) ^ (v1 + sum) ^ ((v1 >> 5) + k1);
                v1 += ((v0 << 4) + k2) ^ (v0 + sum) ^ ((v0 >> 5) + k3);
            }
            p[0] = v0;
            p[1] = v1;
        }

        /// <summary>
        /// Reverses TeaEncryptBlock with the same key: 0xC6EF3720 is 32 * 0x9E3779B9 modulo 2^32,
        /// the sum after the last encryption round, and each round undoes v1 before v0 and then
        /// steps sum back.
        /// </summary>
        internal static void TeaDecryptBlock(uint* v, ushort ofs, uint* k)
        {
            uint* p = v + ofs;
            uint v0 = p[0];
            uint v1 = p[1];
            uint sum = 0xC6EF3720u;
            uint k0 = k[0], k1 = k[1], k2 = k[2], k3 = k[3];
            for (uint n = 32u; n > 0u; n--)
            {
                v1 -= ((v0 << 4) + k2) ^ (v0 + sum) ^ ((v0 >> 5) + k3);
                v0 -= ((v1 << 4) + k0) ^ (v1 + sum) ^ ((v1 >> 5) + k1);
                sum -= 0x9E3779B9u;
            }
            p[0] = v0;
            p[1] = v1;
        }

        /// <summary>
        /// Encrypts len / 4 words in place, two at a time; len 16 processes the blocks at words 0
        /// and 2. Code_Encrypt calls it only when len is a multiple of 8, so each block it passes
        /// is whole.
        /// </summary>
        internal static void TeaEncrypt(byte* arr, uint len, uint* k)
        {
            uint words = len >> 2;
            for (uint i = 0u; i < words; i += 2u)
                TeaEncryptBlock((uint*)arr, (ushort)i, k);
        }

        /// <summary>
        /// Mirror of TeaEncrypt; the blocks are independent of each other, so the same key and
        /// length restore the data.
        /// </summary>
        internal static void TeaDecrypt(byte* arr, uint len, uint* k)
        {
            uint words = len >> 2;
            for (uint i = 0u; i < words; i += 2u)
                TeaDecryptBlock((uint*)arr, (ushort)i, k);
        }

        internal static double hypot(double x, double y)
        {
            return _hypot(x, y);
        }

        /// <summary>
        /// The open flag is byte 65 of the port block; COMPort_GetHandle, COMPort_SetBaudRate and
        /// both Start methods test the same byte.
        /// </summary>
        internal static bool COMPort_IsOpen(COM_Port.COMPort* b)
        {
            return ((byte*)b)[65] != 0;
        }

        internal static bool COMPort_IsRunning(COM_Port.COMPort* b)
        {
            return ((byte*)b)[66] != 0;
        }

        /// <summary>
        /// Returns the Win32 handle stored at 116 when the port is open, and otherwise -1, the same
        /// value Win32 uses for INVALID_HANDLE_VALUE, so a closed port looks like a failed open.
        /// </summary>
        internal static void* COMPort_GetHandle(COM_Port.COMPort* b)
        {
            byte* p = (byte*)b;
            return p[65] != 0 ? *(void**)(p + 116) : (void*)(-1);
        }

        /// <summary>
        /// Writer thread handle at 196; the reader thread handle sits at 120, and
        /// COMPort_SetBaudRate suspends both.
        /// </summary>
        internal static void* COMPort_GetWriteThread(COM_Port.COMPort* b)
        {
            return *(void**)((byte*)b + 196);
        }

        internal static void* COMPort_GetWriteSignal(COM_Port.COMPort* b)
        {
            return *(void**)((byte*)b + 244);
        }

        internal static void* COMPort_GetReadSignal(COM_Port.COMPort* b)
        {
            return *(void**)((byte*)b + 168);
        }

        /// <summary>
        /// Reopens with the settings saved in the port block: the path at 24 and the values at 48,
        /// 54, 52, 53, 56 and 60, passed to COMPort_Open in that order. Returns 1 without doing
        /// anything when byte 64 is zero, otherwise COMPort_Open's result.
        /// </summary>
        internal static byte COMPort_Reopen(COM_Port.COMPort* b)
        {
            byte* p = (byte*)b;
            if (p[64] == 0)
                return 1;
            byte* name = p + 24;
            // The string object at 24 keeps its characters inline while the value at 24 + 20 is
            // below 8, and otherwise holds a pointer to them at 24; this picks whichever applies.
            char* path = *(uint*)(name + 20) >= 8u ? *(char**)name : (char*)name;
            byte result = COMPort_Open(b, path, *(uint*)(p + 48), p[54], p[52], p[53], *(uint*)(p + 56), *(uint*)(p + 60));
            // The events at 248 and 172 are set whatever COMPort_Open returned.
            SetEvent(*(void**)(p + 248));
            SetEvent(*(void**)(p + 172));
            return result;
        }

        /// <summary>
        /// Changes only the baud rate and keeps every other setting, by reading the current DCB
        /// into the copy at offset 68 and writing it back. Returns 1 when the port is closed, 2
        /// when GetCommState fails, 3 when SetCommState fails and 0 on success.
        /// </summary>
        internal static byte COMPort_SetBaudRate(COM_Port.COMPort* b, uint rate)
        {
            byte* p = (byte*)b;
            if (p[65] == 0)
                return 1;
            // Both worker threads are suspended so neither uses the handle while the state
            // changes; each return path below resumes both, keeping their suspend counts balanced.
            SuspendThread(*(void**)(p + 120));
            SuspendThread(*(void**)(p + 196));
            _DCB* dcb = (_DCB*)(p + 68);
            if (GetCommState(*(void**)(p + 116), dcb) == 0)
            {
                ResumeThread(*(void**)(p + 120));
                ResumeThread(*(void**)(p + 196));
                return 2;
            }
            *(uint*)(p + 72) = rate;
            // Offset 72 is the BaudRate field of the DCB at 68, since DCBlength takes its first 4
            // bytes.
            if (SetCommState(*(void**)(p + 116), dcb) == 0)
            {
                ResumeThread(*(void**)(p + 120));
                ResumeThread(*(void**)(p + 196));
                return 3;
            }
            ResumeThread(*(void**)(p + 120));
            ResumeThread(*(void**)(p + 196));
            return 0;
        }

        // Opens the port for overlapped reading and writing.
        internal static void* OpenPortFile(char* name, uint* errorcode)
        {
            // 0xC0000000 requests read and write access, share mode 0 gives exclusive use, 3 is
            // OPEN_EXISTING and 0x40000000 is FILE_FLAG_OVERLAPPED, so every ReadFile and
            // WriteFile on this handle needs an OVERLAPPED structure.
            void* handle = CreateFileW(name, 0xC0000000u, 0u, null, 3u, 0x40000000u, null);
            // The error code is written even when CreateFileW succeeds, so callers should read it
            // only when the returned handle is -1.
            if (errorcode != null)
                *errorcode = GetLastError();
            return handle;
        }

        /// <summary>
        /// Returns the rate from the DCB cached at 68, not a fresh reading from the device.
        /// </summary>
        internal static uint COMPort_GetBaudRate(COM_Port.COMPort* b)
        {
            return *(uint*)((byte*)b + 72);
        }

        /// <summary>
        /// Byte 88 is the StopBits field, at offset 20 of the DCB that starts at 68.
        /// </summary>
        internal static byte COMPort_GetStopBits(COM_Port.COMPort* b)
        {
            return ((byte*)b)[88];
        }

        /// <summary>
        /// Queues len bytes on the write queue at 252 under the mutex at 240, reads the queue
        /// status at 258 (byte 6 of that queue) before releasing, then resumes the writer thread at
        /// 196. timeout is a ushort, so the longest wait is 65535 ms and INFINITE cannot be passed.
        /// </summary>
        internal static byte COMPort_Write(COM_Port.COMPort* b, byte* buf, ushort len, ushort timeout)
        {
            byte* p = (byte*)b;
            uint wait = WaitForSingleObject(*(void**)(p + 240), timeout);
            // 258 is WAIT_TIMEOUT, 0xFFFFFFFF is WAIT_FAILED and 128 is WAIT_ABANDONED; in all
            // three cases the queue is left untouched and _CxxThrowException is called instead.
            if (wait == 258u || wait == uint.MaxValue || wait == 128u)
                _CxxThrowException(null, null);
            // Queue_Push's result for each byte is dropped; the status byte read afterwards is the
            // only report of how the pushes went.
            for (ushort i = 0; i < len; i++)
                Queue_Push((spcQueue.ByteQueue*)(p + 252), buf[i]);
            byte status = p[258];
            ReleaseMutex(*(void**)(p + 240));
            ResumeThread(*(void**)(p + 196));
            return status;
        }

        /// <summary>
        /// Fills buf with len bytes popped from the read queue at 176 under the mutex at 164 and
        /// returns that queue's status byte at 182. Queue_Pop is called len times whatever the
        /// queued count, so what an empty queue yields is decided inside Queue_Pop.
        /// </summary>
        internal static byte COMPort_Read(COM_Port.COMPort* b, byte* buf, ushort len, ushort timeout)
        {
            byte* p = (byte*)b;
            uint wait = WaitForSingleObject(*(void**)(p + 164), timeout);
            if (wait == 258u || wait == uint.MaxValue || wait == 128u)
                _CxxThrowException(null, null);
            for (ushort i = 0; i < len; i++)
                buf[i] = Queue_Pop((spcQueue.ByteQueue*)(p + 176));
            byte status = p[182];
            ReleaseMutex(*(void**)(p + 164));
            return status;
        }

        /// <summary>
        /// The read count at 152 has its own mutex at 156, separate from the read queue's, so
        /// setting it does not wait on queue traffic.
        /// </summary>
        internal static void COMPort_SetReadCount(COM_Port.COMPort* b, ushort len, uint timeout)
        {
            byte* p = (byte*)b;
            uint wait = WaitForSingleObject(*(void**)(p + 156), timeout);
            if (wait == 258u || wait == uint.MaxValue || wait == 128u)
                _CxxThrowException(null, null);
            *(ushort*)(p + 152) = len;
            ReleaseMutex(*(void**)(p + 156));
        }

        /// <summary>
        /// Takes the same mutex as COMPort_SetReadCount and copies the value before releasing, so
        /// it never sees a half-written count.
        /// </summary>
        internal static ushort COMPort_GetReadCount(COM_Port.COMPort* b, uint timeout)
        {
            byte* p = (byte*)b;
            uint wait = WaitForSingleObject(*(void**)(p + 156), timeout);
            if (wait == 258u || wait == uint.MaxValue || wait == 128u)
                _CxxThrowException(null, null);
            ushort len = *(ushort*)(p + 152);
            ReleaseMutex(*(void**)(p + 156));
            return len;
        }

        /// <summary>
        /// Write count at 228, guarded by its own mutex at 232; this is the write-side twin of the
        /// read count.
        /// </summary>
        internal static void COMPort_SetWriteCount(COM_Port.COMPort* b, ushort len, uint timeout)
        {
            byte* p = (byte*)b;
            uint wait = WaitForSingleObject(*(void**)(p + 232), timeout);
            if (wait == 258u || wait == uint.MaxValue || wait == 128u)
                _CxxThrowException(null, null);
            *(ushort*)(p + 228) = len;
            ReleaseMutex(*(void**)(p + 232));
        }

        internal static ushort COMPort_GetWriteCount(COM_Port.COMPort* b, uint timeout)
        {
            byte* p = (byte*)b;
            uint wait = WaitForSingleObject(*(void**)(p + 232), timeout);
            if (wait == 258u || wait == uint.MaxValue || wait == 128u)
                _CxxThrowException(null, null);
            ushort len = *(ushort*)(p + 228);
            ReleaseMutex(*(void**)(p + 232));
            return len;
        }

        /// <summary>
        /// Sets the event at 192 and returns SetEvent's BOOL, nonzero on success.
        /// </summary>
        internal static uint COMPort_SignalRead(COM_Port.COMPort* b)
        {
            return (uint)SetEvent(*(void**)((byte*)b + 192));
        }

        /// <summary>
        /// Write-side counterpart that sets the event at 268.
        /// </summary>
        internal static uint COMPort_SignalWrite(COM_Port.COMPort* b)
        {
            return (uint)SetEvent(*(void**)((byte*)b + 268));
        }

        /// <summary>
        /// With timeout 0 the status byte is read without taking the mutex; any other value,
        /// including 0xFFFFFFFF for INFINITE, locks first. The queue methods below share this rule.
        /// </summary>
        internal static byte COMPort_GetWriteStatus(COM_Port.COMPort* b, uint timeout)
        {
            byte* p = (byte*)b;
            if (timeout == 0u)
                return p[258];
            uint wait = WaitForSingleObject(*(void**)(p + 240), timeout);
            if (wait == 258u || wait == uint.MaxValue || wait == 128u)
                _CxxThrowException(null, null);
            byte status = p[258];
            ReleaseMutex(*(void**)(p + 240));
            return status;
        }

        /// <summary>
        /// The queued count is the count field of the write queue, 252 + 12 = 264.
        /// </summary>
        internal static ushort COMPort_GetWriteQueued(COM_Port.COMPort* b, uint timeout)
        {
            byte* p = (byte*)b;
            if (timeout == 0u)
                return *(ushort*)(p + 264);
            uint wait = WaitForSingleObject(*(void**)(p + 240), timeout);
            if (wait == 258u || wait == uint.MaxValue || wait == 128u)
                _CxxThrowException(null, null);
            ushort count = *(ushort*)(p + 264);
            ReleaseMutex(*(void**)(p + 240));
            return count;
        }

        /// <summary>
        /// Pushes one byte under the write mutex; unlike COMPort_Write it does not resume the
        /// writer thread at 196.
        /// </summary>
        internal static byte COMPort_PushWrite(COM_Port.COMPort* b, byte el, uint timeout)
        {
            byte* p = (byte*)b;
            if (timeout == 0u)
                return Queue_Push((spcQueue.ByteQueue*)(p + 252), el);
            uint wait = WaitForSingleObject(*(void**)(p + 240), timeout);
            if (wait == 258u || wait == uint.MaxValue || wait == 128u)
                _CxxThrowException(null, null);
            byte status = Queue_Push((spcQueue.ByteQueue*)(p + 252), el);
            ReleaseMutex(*(void**)(p + 240));
            return status;
        }

        /// <summary>
        /// Pops the oldest write byte and copies the queue status to *status while the lock is
        /// still held; a null status pointer is allowed.
        /// </summary>
        internal static byte COMPort_PopWrite(COM_Port.COMPort* b, byte* status, uint timeout)
        {
            byte* p = (byte*)b;
            if (timeout == 0u)
            {
                byte value = Queue_Pop((spcQueue.ByteQueue*)(p + 252));
                if (status != null)
                    *status = p[258];
                return value;
            }
            uint wait = WaitForSingleObject(*(void**)(p + 240), timeout);
            if (wait == 258u || wait == uint.MaxValue || wait == 128u)
                _CxxThrowException(null, null);
            byte result = Queue_Pop((spcQueue.ByteQueue*)(p + 252));
            if (status != null)
                *status = p[258];
            ReleaseMutex(*(void**)(p + 240));
            return result;
        }

        /// <summary>
        /// PurgeComm with 4 (PURGE_TXCLEAR) drops bytes already in the driver's output buffer
        /// before the local queue is emptied; this happens before the mutex is taken and for any
        /// timeout. The result is 0 whenever the method returns.
        /// </summary>
        internal static byte COMPort_ClearWrite(COM_Port.COMPort* b, uint timeout)
        {
            byte* p = (byte*)b;
            PurgeComm(*(void**)(p + 116), 4u);
            if (timeout == 0u)
            {
                // Queue_Clear keeps the queue's upper status bits, such as the one set for
                // writefull.
                Queue_Clear((spcQueue.ByteQueue*)(p + 252));
                return 0;
            }
            uint wait = WaitForSingleObject(*(void**)(p + 240), timeout);
            if (wait == 258u || wait == uint.MaxValue || wait == 128u)
                _CxxThrowException(null, null);
            Queue_Clear((spcQueue.ByteQueue*)(p + 252));
            ReleaseMutex(*(void**)(p + 240));
            return 0;
        }

        /// <summary>
        /// Read-side twin of COMPort_GetWriteStatus: status byte 182 is byte 6 of the read queue at
        /// 176.
        /// </summary>
        internal static byte COMPort_GetReadStatus(COM_Port.COMPort* b, uint timeout)
        {
            byte* p = (byte*)b;
            if (timeout == 0u)
                return p[182];
            uint wait = WaitForSingleObject(*(void**)(p + 164), timeout);
            if (wait == 258u || wait == uint.MaxValue || wait == 128u)
                _CxxThrowException(null, null);
            byte status = p[182];
            ReleaseMutex(*(void**)(p + 164));
            return status;
        }

        /// <summary>
        /// The read queue's count field sits at 176 + 12 = 188.
        /// </summary>
        internal static ushort COMPort_GetReadQueued(COM_Port.COMPort* b, uint timeout)
        {
            byte* p = (byte*)b;
            if (timeout == 0u)
                return *(ushort*)(p + 188);
            uint wait = WaitForSingleObject(*(void**)(p + 164), timeout);
            if (wait == 258u || wait == uint.MaxValue || wait == 128u)
                _CxxThrowException(null, null);
            ushort count = *(ushort*)(p + 188);
            ReleaseMutex(*(void**)(p + 164));
            return count;
        }

        /// <summary>
        /// Pushes into the read queue at 176 under the read mutex at 164.
        /// </summary>
        internal static byte COMPort_PushRead(COM_Port.COMPort* b, byte el, uint timeout)
        {
            byte* p = (byte*)b;
            if (timeout == 0u)
                return Queue_Push((spcQueue.ByteQueue*)(p + 176), el);
            uint wait = WaitForSingleObject(*(void**)(p + 164), timeout);
            if (wait == 258u || wait == uint.MaxValue || wait == 128u)
                _CxxThrowException(null, null);
            byte status = Queue_Push((spcQueue.ByteQueue*)(p + 176), el);
            ReleaseMutex(*(void**)(p + 164));
            return status;
        }

        /// <summary>
        /// Same steps as COMPort_PopWrite, applied to the read queue and its status byte at 182.
        /// </summary>
        internal static byte COMPort_PopRead(COM_Port.COMPort* b, byte* status, uint timeout)
        {
            byte* p = (byte*)b;
            if (timeout == 0u)
            {
                byte value = Queue_Pop((spcQueue.ByteQueue*)(p + 176));
                if (status != null)
                    *status = p[182];
                return value;
            }
            uint wait = WaitForSingleObject(*(void**)(p + 164), timeout);
            if (wait == 258u || wait == uint.MaxValue || wait == 128u)
                _CxxThrowException(null, null);
            byte result = Queue_Pop((spcQueue.ByteQueue*)(p + 176));
            if (status != null)
                *status = p[182];
            ReleaseMutex(*(void**)(p + 164));
            return result;
        }

        /// <summary>
        /// Sleeps until clock shows timeout milliseconds have passed, sleeping again for the
        /// remainder when it falls short. Example: timeout 250 gives a target of 0.25 s; if clock
        /// shows 0.24 s after Sleep(250), Sleep(10) follows. timeout 0 returns at once.
        /// </summary>
        internal static void Delay(uint timeout)
        {
            double elapsed = 0d;
            double target = timeout / 1000d;
            int start = clock();
            if (0d < target)
            {
                do
                {
                    Sleep((uint)((target - elapsed) * 1000d));
                    // Elapsed time is always measured from start rather than summed, so rounding
                    // in each Sleep does not accumulate.
                    elapsed = (clock() - start) / 1000d;
                } while (elapsed < target);
            }
        }

        internal static void COMPort_StartReader(COM_Port.COMPort* b)
        {
            // COMPort_PrepareReader runs before the open flag is checked, and the reader thread is
            // resumed only when the port is open.
            COMPort_PrepareReader(b);
            if (((byte*)b)[65] != 0)
                ResumeThread(*(void**)((byte*)b + 120));
        }

        /// <summary>
        /// Resumes the writer only when the port is open; unlike COMPort_StartReader there is no
        /// preparation step.
        /// </summary>
        internal static void COMPort_StartWriter(COM_Port.COMPort* b)
        {
            if (((byte*)b)[65] != 0)
                ResumeThread(*(void**)((byte*)b + 196));
        }

        /// <summary>
        /// All three queue kinds share one layout: capacity at 4, status at 6, two indices at 8 and
        /// 10, element count at 12, an allocated flag at 14 and the buffer pointer at 16.
        /// </summary>
        internal static byte Queue_GetStatus(spcQueue.ByteQueue* b)
        {
            return ((byte*)b)[6];
        }

        internal static ushort Queue_GetCount(spcQueue.ByteQueue* b)
        {
            return *(ushort*)((byte*)b + 12);
        }

        /// <summary>
        /// The buffer holds capacity one-byte elements from NewArray, so it must go back through
        /// DeleteArray. The flag at 14 is cleared before the allocation and set after it. Status
        /// starts at 1, or at 9 when writefull is true, bit 8 recording that option.
        /// </summary>
        internal static spcQueue.ByteQueue* Queue_Construct(spcQueue.ByteQueue* b, ushort capacity, bool writefull)
        {
            byte* p = (byte*)b;
            p[14] = 0;
            *(ushort*)(p + 4) = capacity;
            *(void**)(p + 16) = NewArray(capacity);
            p[14] = 1;
            *(ushort*)(p + 8) = 0;
            *(ushort*)(p + 10) = 0;
            *(ushort*)(p + 12) = 0;
            p[6] = writefull ? (byte)9 : (byte)1;
            return b;
        }

        internal static void Queue_Clear(spcQueue.ByteQueue* b)
        {
            byte* p = (byte*)b;
            *(ushort*)(p + 8) = 0;
            *(ushort*)(p + 10) = 0;
            // (status & 252) | 1 sets bit 0, clears bit 1 and keeps bits 2 to 7, so the writefull
            // bit survives: status 11 becomes 9.
            p[6] = (byte)((p[6] & 252) | 1);
            *(ushort*)(p + 12) = 0;
        }

        /// <summary>
        /// Unlike Queue_Clear, this sets status to exactly 1 and so drops the writefull bit (9
        /// becomes 1); both keep the buffer.
        /// </summary>
        internal static void Queue_Reset(spcQueue.ByteQueue* b)
        {
            byte* p = (byte*)b;
            *(ushort*)(p + 8) = 0;
            *(ushort*)(p + 10) = 0;
            p[6] = 1;
            *(ushort*)(p + 12) = 0;
        }

        internal static byte Queue_GetStatus(spcQueue.CommandQueue* b)
        {
            return ((byte*)b)[6];
        }

        internal static void Queue_Clear(spcQueue.CommandQueue* b)
        {
            byte* p = (byte*)b;
            *(ushort*)(p + 8) = 0;
            *(ushort*)(p + 10) = 0;
            p[6] = (byte)((p[6] & 252) | 1);
            *(ushort*)(p + 12) = 0;
        }

        /// <summary>
        /// Same layout as the byte queue but with 4-byte elements: capacity 100 allocates 400
        /// bytes.
        /// </summary>
        internal static spcQueue.CommandQueue* Queue_Construct(spcQueue.CommandQueue* b, ushort capacity, bool writefull)
        {
            byte* p = (byte*)b;
            p[14] = 0;
            *(ushort*)(p + 4) = capacity;
            *(void**)(p + 16) = NewArray((uint)capacity << 2);
            p[14] = 1;
            *(ushort*)(p + 8) = 0;
            *(ushort*)(p + 10) = 0;
            *(ushort*)(p + 12) = 0;
            p[6] = writefull ? (byte)9 : (byte)1;
            return b;
        }

        internal static void Queue_Reset(spcQueue.CommandQueue* b)
        {
            byte* p = (byte*)b;
            *(ushort*)(p + 8) = 0;
            *(ushort*)(p + 10) = 0;
            p[6] = 1;
            *(ushort*)(p + 12) = 0;
        }

        internal static byte Queue_GetStatus(spcQueue.FormQueue* b)
        {
            return ((byte*)b)[6];
        }

        /// <summary>
        /// FormQueue uses the same 4-byte elements and allocation as CommandQueue.
        /// </summary>
        internal static spcQueue.FormQueue* Queue_Construct(spcQueue.FormQueue* b, ushort capacity, bool writefull)
        {
            byte* p = (byte*)b;
            p[14] = 0;
            *(ushort*)(p + 4) = capacity;
            *(void**)(p + 16) = NewArray((uint)capacity << 2);
            p[14] = 1;
            *(ushort*)(p + 8) = 0;
            *(ushort*)(p + 10) = 0;
            *(ushort*)(p + 12) = 0;
            p[6] = writefull ? (byte)9 : (byte)1;
            return b;
        }

        internal static void Queue_Clear(spcQueue.FormQueue* b)
        {
            byte* p = (byte*)b;
            *(ushort*)(p + 8) = 0;
            *(ushort*)(p + 10) = 0;
            p[6] = (byte)((p[6] & 252) | 1);
            *(ushort*)(p + 12) = 0;
        }

        internal static void Queue_Reset(spcQueue.FormQueue* b)
        {
            byte* p = (byte*)b;
            *(ushort*)(p + 8) = 0;
            *(ushort*)(p + 10) = 0;
            p[6] = 1;
            *(ushort*)(p + 12) = 0;
        }

        /// <summary>
        /// Processes one byte, least significant bit first. When the low bit of b XOR crc is set,
        /// ((crc ^ 0x18) &gt;&gt; 1) | 0x80 equals (crc &gt;&gt; 1) ^ 0x8C, because crc &gt;&gt; 1
        /// always has bit 7 clear; 0x8C is the bit-reversed form of polynomial 0x31.
        /// </summary>
        internal static byte CRC8_CalcByte(byte b, byte crc)
        {
            for (byte bit = 8; bit != 0; bit--)
            {
                if (((b ^ crc) & 1) != 0)
                    crc = (byte)(((crc ^ 0x18) >> 1) | 0x80);
                else
                    crc = (byte)(crc >> 1);
                b = (byte)(b >> 1);
            }
            return crc;
        }

        /// <summary>
        /// Feeds len bytes in address order starting from init, so a result can be passed back in
        /// as init to continue over another block; len 0 returns init unchanged.
        /// </summary>
        internal static byte CRC8_CalcBlock(byte* b, byte len, byte init)
        {
            byte crc = init;
            while (len != 0)
            {
                len--;
                crc = CRC8_CalcByte(*b, crc);
                b++;
            }
            return crc;
        }

        /// <summary>
        /// Clear also stores the block's own address at 76, which is why construction goes through
        /// it.
        /// </summary>
        internal static LLS.LLSMessage* LLSMessage_Construct(LLS.LLSMessage* b)
        {
            LLSMessage_Clear(b);
            return b;
        }

        // Layout: 3 header bytes, 70 data bytes, CRC at 73, data length at 74, total length at 75.
        internal static void LLSMessage_Clear(LLS.LLSMessage* b)
        {
            byte* p = (byte*)b;
            p[74] = 0;
            p[75] = 0;
            p[73] = 0;
            *(void**)(p + 76) = b;
            // Only the 70 data bytes from index 3 are zeroed; the 3 header bytes keep their
            // values.
            for (ushort i = 0; i < 70; i++)
                p[i + 3] = 0;
        }

        /// <summary>
        /// i counts from the start of the block, so 0 to 2 are header bytes and data byte n is at n
        /// + 3.
        /// </summary>
        internal static byte* LLSMessage_At(LLS.LLSMessage* b, byte i)
        {
            return (byte*)b + i;
        }

        /// <summary>
        /// Clamps to the 70-byte data area: 80 stores 70, 12 stores 12. The total length at 75 is
        /// left alone until LLSMessage_Complete.
        /// </summary>
        internal static byte LLSMessage_SetLength(LLS.LLSMessage* b, byte len)
        {
            byte* p = (byte*)b;
            p[74] = len >= 70 ? (byte)70 : len;
            return p[74];
        }

        /// <summary>
        /// CRC8 over the 3 header bytes, continued over as many data bytes as the length at 74
        /// says, so LLSMessage_SetLength must run first.
        /// </summary>
        internal static byte LLSMessage_CalcCrc(LLS.LLSMessage* b)
        {
            byte crc = CRC8_CalcBlock((byte*)b, 3, 0);
            return CRC8_CalcBlock((byte*)b + 3, ((byte*)b)[74], crc);
        }

        /// <summary>
        /// Refuses with 1 when the total length at 75 plus len would reach 74: with total 70, len 3
        /// fits (73) but len 4 does not. Bytes are added one at a time through
        /// LLSMessage_AppendByte.
        /// </summary>
        internal static byte LLSMessage_Append(LLS.LLSMessage* b, byte* buf, byte len)
        {
            if (((byte*)b)[75] + len >= 74)
                return 1;
            for (byte i = 0; i < len; i++)
                LLSMessage_AppendByte(b, buf[i]);
            return 0;
        }

        /// <summary>
        /// Byte 73 must already hold the CRC, since nothing here computes it. It is copied to the
        /// first free data slot and the total becomes data length + 3: data length 5 puts it at
        /// index 8, length becomes 6, total 9. When the copy fills the area (69 to 70) the total is
        /// 74; a full area only sets 74.
        /// </summary>
        internal static void LLSMessage_Complete(LLS.LLSMessage* b)
        {
            byte* p = (byte*)b;
            byte len = p[74];
            if (len < 70)
            {
                p[len + 3] = p[73];
                byte newLen = (byte)(p[74] + 1);
                p[74] = newLen;
                byte total = (byte)(newLen + 3);
                p[75] = total;
                if (newLen == 70)
                    p[75] = (byte)(total + 1);
            }
            else if (len == 70)
            {
                p[75] = 74;
            }
            else
            {
                // A data length above 70 arises only from a direct write to byte 74, since
                // LLSMessage_SetLength clamps to 70.
                p[75] = (byte)(len + 3);
            }
        }

        /// <summary>
        /// Copies min(len, data length) bytes starting at data index pos and returns 0; len 0 is
        /// rejected with 1 and copies nothing.
        /// </summary>
        internal static byte LLSMessage_Read(LLS.LLSMessage* b, byte* buf, byte len, ushort pos)
        {
            if (len == 0)
                return 1;
            byte* p = (byte*)b;
            byte count = len <= p[74] ? len : p[74];
            for (byte i = 0; i < count; i++)
                buf[i] = p[i + pos + 3];
            return 0;
        }

        internal static byte LLSMessage_GetTotalLength(LLS.LLSMessage* b)
        {
            return ((byte*)b)[75];
        }

        /// <summary>
        /// Enum values not listed map to 0, which is not a usable rate.
        /// </summary>
        internal static uint PortRateToBaud(LLS_Structs.PortStandardRate rate)
        {
            switch (rate)
            {
                case LLS_Structs.PortStandardRate.Rate1200: return 1200u;
                case LLS_Structs.PortStandardRate.Rate2400: return 2400u;
                case LLS_Structs.PortStandardRate.Rate4800: return 4800u;
                case LLS_Structs.PortStandardRate.Rate7200: return 7200u;
                case LLS_Structs.PortStandardRate.Rate9600: return 9600u;
                case LLS_Structs.PortStandardRate.Rate14400: return 14400u;
                case LLS_Structs.PortStandardRate.Rate19200: return 19200u;
                case LLS_Structs.PortStandardRate.Rate38400: return 38400u;
                case LLS_Structs.PortStandardRate.Rate57600: return 57600u;
                case LLS_Structs.PortStandardRate.Rate115200: return 115200u;
                default: return 0u;
            }
        }

        /// <summary>
        /// Matching is exact: 115000 gives Unknown, not the nearest rate.
        /// </summary>
        internal static LLS_Structs.PortStandardRate BaudToPortRate(uint rate)
        {
            switch (rate)
            {
                case 1200u: return LLS_Structs.PortStandardRate.Rate1200;
                case 2400u: return LLS_Structs.PortStandardRate.Rate2400;
                case 4800u: return LLS_Structs.PortStandardRate.Rate4800;
                case 7200u: return LLS_Structs.PortStandardRate.Rate7200;
                case 9600u: return LLS_Structs.PortStandardRate.Rate9600;
                case 14400u: return LLS_Structs.PortStandardRate.Rate14400;
                case 19200u: return LLS_Structs.PortStandardRate.Rate19200;
                case 38400u: return LLS_Structs.PortStandardRate.Rate38400;
                case 57600u: return LLS_Structs.PortStandardRate.Rate57600;
                case 115200u: return LLS_Structs.PortStandardRate.Rate115200;
                default: return LLS_Structs.PortStandardRate.Unknown;
            }
        }

        /// <summary>
        /// Any mode other than the two gives 255, and ByteToSendMode maps 255 back to Unknown, so
        /// the pair round-trips.
        /// </summary>
        internal static byte SendModeToByte(LLS_Structs.DataSendMode mode)
        {
            if (mode == LLS_Structs.DataSendMode.OnRequest)
                return 0;
            if (mode == LLS_Structs.DataSendMode.Periodic)
                return 1;
            return 255;
        }

        internal static LLS_Structs.DataSendMode ByteToSendMode(byte mode)
        {
            if (mode == 0)
                return LLS_Structs.DataSendMode.OnRequest;
            if (mode == 1)
                return LLS_Structs.DataSendMode.Periodic;
            return LLS_Structs.DataSendMode.Unknown;
        }

        /// <summary>
        /// Device rate codes run 1 to 10 in ascending rate order; 0 and values above 10 give
        /// Unknown.
        /// </summary>
        internal static LLS_Structs.PortStandardRate ByteToPortRate(byte x)
        {
            switch (x)
            {
                case 1: return LLS_Structs.PortStandardRate.Rate1200;
                case 2: return LLS_Structs.PortStandardRate.Rate2400;
                case 3: return LLS_Structs.PortStandardRate.Rate4800;
                case 4: return LLS_Structs.PortStandardRate.Rate7200;
                case 5: return LLS_Structs.PortStandardRate.Rate9600;
                case 6: return LLS_Structs.PortStandardRate.Rate14400;
                case 7: return LLS_Structs.PortStandardRate.Rate19200;
                case 8: return LLS_Structs.PortStandardRate.Rate38400;
                case 9: return LLS_Structs.PortStandardRate.Rate57600;
                case 10: return LLS_Structs.PortStandardRate.Rate115200;
                default: return LLS_Structs.PortStandardRate.Unknown;
            }
        }

        /// <summary>
        /// Covers bytes 0-15, 16-31 and 36-59, leaving out 32-35 and everything from 60 on. Each
        /// block's CRC starts from the running value and then has that value added modulo 256, so
        /// the result differs from one plain CRC over the same bytes.
        /// </summary>
        internal static byte GenInfo_CalcCrc(LLS_Structs.GenInfo* b)
        {
            byte crc = CRC8_CalcBlock((byte*)b, 16, 0);
            crc = (byte)(CRC8_CalcBlock((byte*)b + 16, 16, crc) + crc);
            return (byte)(CRC8_CalcBlock((byte*)b + 36, 24, crc) + crc);
        }

        /// <summary>
        /// CRC over bytes 0-62; byte 63 holds the stored CRC, so it is left out.
        /// </summary>
        internal static byte Parameters_CalcCrc(LLS_Structs.Parameters* b)
        {
            return CRC8_CalcBlock((byte*)b, 63, 0);
        }

        internal static void SpecInfo_Clear(LLS_Structs.SpecInfo* b)
        {
            for (byte i = 0; i < 64; i++)
                ((byte*)b)[i] = 0;
        }

        /// <summary>
        /// Zeroes all 64 bytes, sets bytes 0 to 3 to 1, 7, 10 and 0, then stores the CRC in byte
        /// 63; the CRC must come last because it covers bytes 0-62.
        /// </summary>
        internal static LLS_Structs.Parameters* Parameters_Construct(LLS_Structs.Parameters* b)
        {
            byte* p = (byte*)b;
            for (byte i = 0; i < 64; i++)
                p[i] = 0;
            p[0] = 1;
            p[2] = 10;
            p[3] = 0;
            p[1] = 7;
            p[63] = Parameters_CalcCrc(b);
            return b;
        }

        /// <summary>
        /// Zeroes the 64-byte block and leaves byte 1 at 1; unlike Parameters_Construct no CRC is
        /// stored.
        /// </summary>
        internal static LLS_Structs.AuxilaryData* AuxilaryData_Construct(LLS_Structs.AuxilaryData* b)
        {
            byte* p = (byte*)b;
            for (byte i = 0; i < 64; i++)
                p[i] = 0;
            p[0] = 0;
            p[1] = 1;
            p[2] = 0;
            p[3] = 0;
            return b;
        }

        /// <summary>
        /// ASCII passes through unchanged; 184 and 168 lie outside the run 192-255, which x + 848
        /// maps onto U+0410-U+044F: 192 becomes 1040 (А) and 255 becomes 1103 (я).
        /// </summary>
        internal static char Cp1251ToChar(byte x)
        {
            if (x < 128)
                return (char)x;
            if (x == 184)
                return 'ё';
            if (x == 168)
                return 'Ё';
            return (char)(x + 848);
        }

        /// <summary>
        /// Inverse of Cp1251ToChar: 'ё' gives -72, byte 184 read as sbyte; 'Ё' gives -88 (168); and
        /// 1040 - 848 = 192, which wraps to -64.
        /// </summary>
        internal static sbyte CharToCp1251(char x)
        {
            if (x < 128)
                return (sbyte)x;
            if (x == 'ё')
                return -72;
            if (x == 'Ё')
                return -88;
            return (sbyte)(x - 848);
        }

        internal static string Cp1251ToString(sbyte* str, byte maxlen)
        {
            // Encoding.GetEncoding throws when the runtime has no code page registered under the
            // name windows-1251.
            Encoding cp1251 = Encoding.GetEncoding("windows-1251");
            // Only the bytes before the first zero (or all maxlen bytes, when there is none) are
            // decoded, so the string carries no NUL padding.
            byte[] raw = new byte[maxlen];
            byte i;
            for (i = 0; i < maxlen; i++)
            {
                sbyte c = str[i];
                if (c == 0)
                    break;
                raw[i] = (byte)c;
            }
            // Encoding.Convert turns the first i cp1251 bytes into UTF-16 bytes, which GetChars
            // then reads back as chars.
            byte[] unicode = Encoding.Convert(cp1251, Encoding.Unicode, raw, 0, i);
            return new string(Encoding.Unicode.GetChars(unicode));
        }

        /// <summary>
        /// Writes at most maxlen - 1 characters and zero-fills the rest, so the field always ends
        /// in at least one zero: maxlen 8 and "ABCDEFGHIJ" give 7 bytes and one zero. An empty
        /// string zero-fills all maxlen bytes.
        /// </summary>
        internal static void StringToCp1251(string str, sbyte* dst, byte maxlen)
        {
            if (str == "")
            {
                for (byte i = 0; i < maxlen; i++)
                    dst[i] = 0;
                return;
            }
            byte length = (byte)str.Length;
            byte limit = (byte)(maxlen - 1u);
            byte n = 0;
            while (n < limit && n < length)
            {
                dst[n] = CharToCp1251(str[n]);
                n++;
            }
            while (n < maxlen)
            {
                dst[n] = 0;
                n++;
            }
        }

        /// <summary>
        /// Frees the module held in the library field; TSensor_Release calls this only after
        /// Library_Release returns 0.
        /// </summary>
        internal static void UnloadLibrary()
        {
            FreeLibrary(library);
        }

        /// <summary>
        /// Splits arr into blocks of up to 256 bytes sent to address + done: 600 bytes go as 256,
        /// 256 and 88 to address, address + 256 and address + 512. The loop stops at the first
        /// failed block, and the result, 0 or 1, is also stored at byte 85 of the loader block.
        /// </summary>
        internal static byte ST_Loader_Write(ST_Boot.ST_Loader* b, byte* arr, uint len, ST_Boot.ST_PortSettings portsettings, uint address)
        {
            COM_Port.COMPort* port = portsettings.port;
            // 258 bytes hold the count byte, up to 256 data bytes and the checksum.
            byte* buf = stackalloc byte[258];
            byte result = 0;
            // Write Memory (0x31) in blocks of at most 256 bytes: N - 1, the data, then their XOR.
            for (uint done = 0u; done < len && result == 0; done += 256u)
            {
                uint n = Math.Min(256u, len - done);
                buf[0] = (byte)(n - 1u);
                // The checksum starts as the count byte and XORs in each data byte: the 3 bytes
                // 0x10, 0x20, 0x30 give 2 ^ 0x10 ^ 0x20 ^ 0x30 = 0x02.
                buf[n + 1u] = buf[0];
                for (uint i = 0u; i < n; i++)
                {
                    buf[i + 1u] = arr[done + i];
                    buf[n + 1u] ^= buf[i + 1u];
                }
                // Steps run in order and short-circuit at the first failure: command, address, the
                // n + 2 byte frame of count, data and checksum, then an acknowledgement awaited
                // for up to 1000 ms.
                if (!StCommand(port, 0x31) || !StAddress(port, address + done) || port->Write(buf, n + 2u) != n + 2u || !StAck(port, 1000))
                    result = 1;
            }
            ((byte*)b)[85] = result;
            return result;
        }

        /// <summary>
        /// Reads back each block and compares it with arr. Failure of any step gives 1 and skips
        /// the comparison; the first differing byte gives 2 and stops the loop.
        /// </summary>
        internal static byte ST_Loader_Verify(ST_Boot.ST_Loader* b, byte* arr, uint len, ST_Boot.ST_PortSettings portsettings, uint address)
        {
            COM_Port.COMPort* port = portsettings.port;
            byte* buf = stackalloc byte[256];
            byte result = 0;
            // Read Memory (0x11) block by block; the result is 1 when the loader fails and 2 on a mismatch.
            for (uint done = 0u; done < len && result == 0; done += 256u)
            {
                uint n = Math.Min(256u, len - done);
                buf[0] = (byte)(n - 1u);
                // The count byte is followed by its complement: a 256-byte block sends 0xFF then
                // 0x00.
                buf[1] = (byte)~buf[0];
                if (!StCommand(port, 0x11) || !StAddress(port, address + done) || port->Write(buf, 2u) != 2u || !StAck(port, 1000) || port->Read(buf, n, 1000) != n)
                    result = 1;
                for (uint i = 0u; i < n && result == 0; i++)
                    if (buf[i] != arr[done + i])
                        result = 2;
            }
            ((byte*)b)[85] = result;
            return result;
        }

        internal static byte ST_Loader_Fill(ST_Boot.ST_Loader* b, byte arr, uint len, ST_Boot.ST_PortSettings portsettings, uint address)
        {
            ((byte*)b)[85] = 0;
            return 0;
        }

        /// <summary>
        /// The size in bytes is the uint at offset 0 of Code_t.
        /// </summary>
        internal static uint Code_GetSize(Term_Firm.Code_t* b)
        {
            return *(uint*)b;
        }

        internal static bool Code_IsLoaded(Term_Firm.Code_t* b)
        {
            return ((byte*)b)[8] != 0;
        }

        /// <summary>
        /// Fills the 64-byte caption: a fixed 8-byte ASCII tag, 16 zero bytes, 1 at byte 24, a
        /// fixed 8-byte ASCII field at 25 ending in a zero at 32, then zeros for the 8 bytes at 33,
        /// the three ushorts at 41, the two uints at 47 and 51, the size at 55 and the 5 bytes at
        /// 59.
        /// </summary>
        internal static Term_Firm.FileCaption_t* FileCaption_Construct(Term_Firm.FileCaption_t* b)
        {
            byte* p = (byte*)b;
            for (byte i = 0; i < 16; i++)
                p[i + 8] = 0;
            p[0] = (byte)'V';
            p[1] = (byte)'E';
            p[2] = (byte)'N';
            p[3] = (byte)'D';
            p[4] = (byte)'O';
            p[5] = (byte)'R';
            p[6] = (byte)'-';
            p[7] = (byte)'X';
            p[24] = 1;
            p[25] = (byte)'S';
            p[26] = (byte)'M';
            p[27] = (byte)'1';
            p[28] = (byte)'6';
            p[29] = (byte)'0';
            p[30] = (byte)'6';
            p[31] = (byte)'7';
            p[32] = 0;
            for (byte i = 0; i < 8; i++)
                p[i + 33] = 0;
            *(ushort*)(p + 41) = 0;
            *(ushort*)(p + 43) = 0;
            *(ushort*)(p + 45) = 0;
            for (byte i = 0; i < 2; i++)
                *(uint*)(p + 47 + i * 4) = 0;
            *(uint*)(p + 55) = 0;
            for (byte i = 0; i < 5; i++)
                p[i + 59] = 0;
            return b;
        }

        /// <summary>
        /// Covers the whole 64-byte caption; 64 is a multiple of 4, so Crc32Calc reads no byte
        /// outside it.
        /// </summary>
        internal static uint FileCaption_Crc(Term_Firm.FileCaption_t* b, uint init)
        {
            return Crc32Calc((byte*)b, 64u, init, false);
        }

        /// <summary>
        /// Writes the caption field by field, 8 + 16 + 1 + 8 + 8 + 6 + 8 + 4 + 5 = 64 bytes,
        /// matching the offsets used elsewhere. Numbers are emitted low byte first through shifts,
        /// so the stream is little-endian whatever the host byte order.
        /// </summary>
        internal static std.ostream* StreamWrite(std.ostream* stream, Term_Firm.FileCaption_t* caption)
        {
            byte* p = (byte*)caption;
            OstreamWrite(stream, (sbyte*)p, 8L);
            OstreamWrite(stream, (sbyte*)(p + 8), 16L);
            OstreamPut(stream, (sbyte)p[24]);
            OstreamWrite(stream, (sbyte*)(p + 25), 8L);
            OstreamWrite(stream, (sbyte*)(p + 33), 8L);
            for (byte k = 0; k < 3; k++)
            {
                ushort value = *(ushort*)(p + 41 + k * 2);
                for (byte i = 0; i < 2; i++)
                    OstreamPut(stream, (sbyte)(value >> (i << 3)));
            }
            for (byte k = 0; k < 2; k++)
            {
                uint value = *(uint*)(p + 47 + k * 4);
                for (byte i = 0; i < 4; i++)
                    OstreamPut(stream, (sbyte)(value >> (i << 3)));
            }
            uint size = *(uint*)(p + 55);
            for (byte i = 0; i < 4; i++)
                OstreamPut(stream, (sbyte)(size >> (i << 3)));
            OstreamWrite(stream, (sbyte*)(p + 59), 5L);
            return stream;
        }

        // Layout: size at 0, loaded flag at 8, encrypted flag at 9, stored CRC at 10, data pointer at 16.
        internal static Term_Firm.Code_t* Code_Construct(Term_Firm.Code_t* b)
        {
            // Sets size 0 and clears the loaded and encrypted flags; the data pointer and stored
            // CRC keep whatever they held, and Code_Free frees only when the loaded flag is set.
            byte* p = (byte*)b;
            p[8] = 0;
            p[9] = 0;
            *(uint*)p = 0;
            return b;
        }

        /// <summary>
        /// Frees the data only when loaded and then clears both flags; the size stays, so
        /// Code_GetSize still reports the old value. A second call frees nothing, since the loaded
        /// flag is already zero.
        /// </summary>
        internal static void Code_Free(Term_Firm.Code_t* b)
        {
            byte* p = (byte*)b;
            if (p[8] != 0)
                DeleteArray(*(void**)(p + 16));
            p[8] = 0;
            p[9] = 0;
        }

        /// <summary>
        /// Same steps as Code_Free.
        /// </summary>
        internal static void Code_Release(Term_Firm.Code_t* b)
        {
            byte* p = (byte*)b;
            if (p[8] != 0)
                DeleteArray(*(void**)(p + 16));
            p[8] = 0;
            p[9] = 0;
        }

        /// <summary>
        /// Returns a pointer to byte num when num is below the size and data is loaded; otherwise
        /// _CxxThrowException is called.
        /// </summary>
        internal static byte* Code_At(Term_Firm.Code_t* b, uint num)
        {
            byte* p = (byte*)b;
            if (num < *(uint*)p && p[8] != 0)
                return *(byte**)(p + 16) + num;
            _CxxThrowException(null, null);
            return null;
        }

        /// <summary>
        /// Unloaded code returns init unchanged, so FirmWare_Crc then equals the caption CRC. A
        /// size that is not a multiple of 4 returns 0 instead of calling Crc32Calc, which would
        /// round up to whole words.
        /// </summary>
        internal static uint Code_Crc(Term_Firm.Code_t* b, uint init)
        {
            byte* p = (byte*)b;
            if (p[8] == 0)
                return init;
            if ((*(uint*)p & 3u) != 0u)
                return 0u;
            return Crc32Calc(*(byte**)(p + 16), *(uint*)p, init, false);
        }

        /// <summary>
        /// TEA works on 8-byte blocks, so encryption runs only when the size is a multiple of 8 and
        /// data is loaded; otherwise the data is left as it is and the encrypted flag at 9 is
        /// cleared.
        /// </summary>
        internal static void Code_Encrypt(Term_Firm.Code_t* b, uint* key)
        {
            byte* p = (byte*)b;
            uint size = *(uint*)p;
            if ((size & 7u) == 0u && p[8] != 0)
            {
                TeaEncrypt(*(byte**)(p + 16), size, key);
                p[9] = 1;
            }
            else
            {
                p[9] = 0;
            }
        }

        /// <summary>
        /// Clears the encrypted flag after decrypting; when the size is not a multiple of 8 or
        /// nothing is loaded, data and flag both stay unchanged. The flag is not consulted first,
        /// so calls must alternate with Code_Encrypt.
        /// </summary>
        internal static void Code_Decrypt(Term_Firm.Code_t* b, uint* key)
        {
            byte* p = (byte*)b;
            uint size = *(uint*)p;
            if ((size & 7u) == 0u && p[8] != 0)
            {
                TeaDecrypt(*(byte**)(p + 16), size, key);
                p[9] = 0;
            }
        }

        /// <summary>
        /// Writes the size bytes of data exactly as they sit in memory, encrypted or plain
        /// according to the flag at 9.
        /// </summary>
        internal static std.ostream* StreamWrite(std.ostream* stream, Term_Firm.Code_t* code)
        {
            OstreamWrite(stream, *(sbyte**)((byte*)code + 16), *(uint*)code);
            return stream;
        }

        /// <summary>
        /// Reads size bytes into the buffer already at offset 16, so that buffer must hold at least
        /// size bytes; the flags are not changed.
        /// </summary>
        internal static std.istream* StreamRead(std.istream* stream, Term_Firm.Code_t* code)
        {
            IstreamRead(stream, *(sbyte**)((byte*)code + 16), *(uint*)code);
            return stream;
        }

        /// <summary>
        /// Loads code through Code_Load (3 on failure), then fills the caption: CRC32 of the code
        /// with init 0xFFFFFFFF at 47, a value from rand at 51 and the code size at 55. Bytes 47-54
        /// form the block FirmWare_Encrypt encrypts, so the random word lets that block differ
        /// between loads of the same code.
        /// </summary>
        internal static byte FirmWare_Load(Term_Firm.FirmWare_t* b, char* filepath, uint extendtosize)
        {
            byte* p = (byte*)b;
            Term_Firm.Code_t* code = (Term_Firm.Code_t*)(p + 64);
            if (Code_Load(code, filepath, extendtosize) != 0)
                return 3;
            // rand is reseeded from clock on every load.
            srand((uint)clock());
            *(uint*)(p + 47) = Code_Crc(code, uint.MaxValue);
            *(uint*)(p + 51) = (uint)rand() % 4294967294u;
            *(uint*)(p + 55) = *(uint*)(p + 64);
            return 0;
        }

        /// <summary>
        /// Chains the two CRCs: the CRC of the 64-byte caption is the init for the code CRC.
        /// </summary>
        internal static uint FirmWare_Crc(Term_Firm.FirmWare_t* b, uint init)
        {
            uint crc = FileCaption_Crc((Term_Firm.FileCaption_t*)b, init);
            return Code_Crc((Term_Firm.Code_t*)((byte*)b + 64), crc);
        }

        /// <summary>
        /// Encrypts the 8-byte block at caption offset 47, the code CRC and the random word, and
        /// then the code; FirmWare_Decrypt undoes both with the same key.
        /// </summary>
        internal static void FirmWare_Encrypt(Term_Firm.FirmWare_t* b, uint* key)
        {
            TeaEncryptBlock((uint*)((byte*)b + 47), 0, key);
            Code_Encrypt((Term_Firm.Code_t*)((byte*)b + 64), key);
        }

        internal static void FirmWare_Decrypt(Term_Firm.FirmWare_t* b, uint* key)
        {
            TeaDecryptBlock((uint*)((byte*)b + 47), 0, key);
            Code_Decrypt((Term_Firm.Code_t*)((byte*)b + 64), key);
        }

        /// <summary>
        /// Returns 1 when no code is loaded (byte 72 is the code's loaded flag, 64 + 8); otherwise
        /// compares the chained caption-and-code CRC with the uint at 74, the code's stored CRC
        /// field (64 + 10), giving 0 on a match and 2 on a mismatch.
        /// </summary>
        internal static byte FirmWare_Check(Term_Firm.FirmWare_t* b)
        {
            byte* p = (byte*)b;
            if (p[72] == 0)
                return 1;
            uint crc = FirmWare_Crc(b, uint.MaxValue);
            return *(uint*)(p + 74) == crc ? (byte)0 : (byte)2;
        }

        /// <summary>
        /// For an encrypted image: decrypts the header block and the code, then compares the code
        /// CRC with the first header word, where FirmWare_Load stored it. Each call decrypts again,
        /// so it must run once per encryption; a second call would decrypt the already plain header
        /// and code.
        /// </summary>
        internal static byte FirmWare_DecryptAndCheck(Term_Firm.FirmWare_t* b, uint* key)
        {
            byte* p = (byte*)b;
            if (p[72] == 0)
                return 1;
            uint* header = (uint*)(p + 47);
            TeaDecryptBlock(header, 0, key);
            Term_Firm.Code_t* code = (Term_Firm.Code_t*)(p + 64);
            Code_Decrypt(code, key);
            uint crc = Code_Crc(code, uint.MaxValue);
            return crc == *header ? (byte)0 : (byte)2;
        }

        /// <summary>
        /// Null when nothing is loaded, otherwise the data pointer.
        /// </summary>
        internal static byte* Code_GetData(Term_Firm.Code_t* b)
        {
            byte* p = (byte*)b;
            return p[8] != 0 ? *(byte**)(p + 16) : null;
        }

        /// <summary>
        /// The caption occupies bytes 0-63 and the Code_t starts at 64; every FirmWare_t offset
        /// above depends on this layout.
        /// </summary>
        internal static Term_Firm.FirmWare_t* FirmWare_Construct(Term_Firm.FirmWare_t* b)
        {
            FileCaption_Construct((Term_Firm.FileCaption_t*)b);
            Code_Construct((Term_Firm.Code_t*)((byte*)b + 64));
            return b;
        }

        /// <summary>
        /// Copies the ushort at 12 and the byte at 11 into the saved copies at 818 and 820, then
        /// returns the saved ushort.
        /// </summary>
        internal static ushort TSensor_SaveState(TSensor.TSensor_t* b)
        {
            byte* p = (byte*)b;
            *(ushort*)(p + 818) = *(ushort*)(p + 12);
            p[820] = p[11];
            return *(ushort*)(p + 818);
        }

        // Erases the 1 KB flash pages covering [addr, addr + len), flash starting at 0x08000000.
        internal static byte TSensor_ErasePages(TSensor.TSensor_t* b, uint addr, uint len)
        {
            // Pages round up: addr 0x08000800 and len 2500 give 2 full pages plus 1 partial, 3 in
            // all, and first page 0x800 >> 10 = 2, so pages 2, 3 and 4. pages is a byte, so one
            // call lists at most 255 pages.
            byte pages = (byte)((len >> 10) + ((len & 1023u) != 0u ? 1 : 0));
            ushort first = (ushort)((addr - 0x08000000u) >> 10);
            // Each page number is a ushort, so the list needs pages * 2 bytes.
            ushort* list = (ushort*)NewArray((uint)pages << 1);
            for (ushort i = 0; i < pages; i++)
                list[i] = (ushort)(i + first);
            byte result = TSensor_ErasePageList(b, list, pages);
            // The page list is freed after TSensor_ErasePageList returns, so it must not keep the pointer.
            DeleteArray(list);
            return result;
        }

        internal static byte TSensor_Release(TSensor.TSensor_t* b)
        {
            byte result = Library_Release();
            // The library is unloaded only when Library_Release reports success (0).
            if (result == 0)
                UnloadLibrary();
            return result;
        }

        /// <summary>
        /// PortNotifier layout: event at 4, active flag at 8, start tick at 12, elapsed seconds at
        /// 16, busy flag at 24.
        /// </summary>
        internal static double PortNotifier_GetElapsed(MainThread.PortNotifier* b)
        {
            return *(double*)((byte*)b + 16);
        }

        internal static bool PortNotifier_IsBusy(MainThread.PortNotifier* b)
        {
            return ((byte*)b)[24] != 0;
        }

        internal static bool PortNotifier_IsActive(MainThread.PortNotifier* b)
        {
            return ((byte*)b)[8] != 0;
        }

        /// <summary>
        /// Records the start tick and marks the notifier busy, then sets the event so a thread in
        /// PortNotifier_Wait wakes.
        /// </summary>
        internal static byte PortNotifier_Start(MainThread.PortNotifier* b)
        {
            byte* p = (byte*)b;
            *(int*)(p + 12) = clock();
            p[24] = 1;
            SetEvent(*(void**)(p + 4));
            return 0;
        }

        /// <summary>
        /// Elapsed seconds are (now - start) / 1000: start tick 1200 and stop tick 3450 give 2.25.
        /// The same event is set as in PortNotifier_Start, so a waiter tells the two apart by the
        /// busy flag.
        /// </summary>
        internal static byte PortNotifier_Stop(MainThread.PortNotifier* b)
        {
            byte* p = (byte*)b;
            int now = clock();
            *(double*)(p + 16) = (now - *(int*)(p + 12)) / 1000d;
            p[24] = 0;
            SetEvent(*(void**)(p + 4));
            return 0;
        }

        /// <summary>
        /// Maps the Win32 wait result to small codes: signaled 0, abandoned 1, timeout 2, failed 3,
        /// anything else 4. Unlike the port methods, no exception path is taken.
        /// </summary>
        internal static byte PortNotifier_Wait(MainThread.PortNotifier* b, uint timeout)
        {
            switch (WaitForSingleObject(*(void**)((byte*)b + 4), timeout))
            {
                case 0u: return 0;
                case 128u: return 1;
                case 258u: return 2;
                case uint.MaxValue: return 3;
                default: return 4;
            }
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        internal static int Main(string[] args)
        {
            // Visual styles and the text rendering default must be set before the first control is
            // created, which is why both calls come before new MainForm().
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The using block disposes the form once Application.Run returns after it closes.
            using (MainForm form = new MainForm())
            {
                Application.Run(form);
            }
            return 0;
        }
    }
}
