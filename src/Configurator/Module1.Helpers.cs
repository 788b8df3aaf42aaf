/*
 * Low-level Module1 helpers that work on raw structs by byte offset. They cover a lock-guarded
 * ring queue used by the byte, command and form queues, and LLS frame appending with a running
 * CRC-8. They also open a threaded port's Win32 handle and load a firmware image into a
 * word-padded buffer. Finally, they frame STM32 bootloader exchanges: sync, command with
 * complement, address with checksum, Go and extended erase, each waiting for an ACK.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Configurator
{
    internal unsafe partial class Module1
    {
        internal static HINSTANCE__* library;

        /// <summary>
        /// One lock serves every queue, so pushes and pops from the form thread and the dispatcher
        /// thread never interleave.
        /// </summary>
        static readonly object queuelock = new object();

        // Released when a library was loaded: 0 then lets TSensor_Release unload it.
        internal static byte Library_Release()
        {
            return library != null ? (byte)0 : (byte)1;
        }

        // Appends one byte at the cursor; bytes after the 3 header bytes count as data.
        internal static void LLSMessage_AppendByte(LLS.LLSMessage* b, byte x)
        {
            byte* p = (byte*)b;
            // The cursor at 76 is a pointer into raw and advances one byte per call. For example,
            // 3 header bytes then 2 data bytes leave a total of 5 at 75 and a data count of 2 at
            // 74.
            byte** cursor = (byte**)(p + 76);
            **cursor = x;
            (*cursor)++;
            if (p[75] >= 3)
                p[74]++;
            p[75]++;
            // The CRC chains over every appended byte, header included, starting from the value
            // kept at 73.
            p[73] = CRC8_CalcByte(x, p[73]);
        }

        // Queue layout: capacity at 4, status at 6 (bit 0 empty, bit 1 full, bit 3 write-when-full),
        // head at 8, tail at 10, count at 12, buffer at 16. A full queue in write-when-full mode drops
        // the element at the other end.
        internal static byte Queue_Push(byte* p, uint el, byte size, bool athead)
        {
            lock (queuelock)
            {
                ushort cap = *(ushort*)(p + 4);
                ushort* head = (ushort*)(p + 8);
                ushort* tail = (ushort*)(p + 10);
                ushort* count = (ushort*)(p + 12);
                // When the queue is full and bit 3 is clear, the push is refused and the status,
                // with bit 1 set, comes back unchanged. Otherwise a tail push drops the oldest
                // element and a head push drops the newest.
                if (*count == cap)
                {
                    if ((p[6] & 8) == 0)
                        return p[6];
                    if (athead)
                        *tail = (ushort)((*tail + cap - 1) % cap);
                    else
                        *head = (ushort)((*head + 1) % cap);
                    (*count)--;
                }
                // A tail push writes at the old tail, then advances it. A head push first steps
                // the head back, so with capacity 8 and head 0 it writes at slot 7.
                ushort at = *tail;
                if (athead)
                    at = *head = (ushort)((*head + cap - 1) % cap);
                else
                    *tail = (ushort)((*tail + 1) % cap);
                byte* buf = *(byte**)(p + 16);
                // Elements are either single bytes or 4-byte values indexed as uint.
                if (size == 1)
                    buf[at] = (byte)el;
                else
                    ((uint*)buf)[at] = el;
                (*count)++;
                // Mask 252 clears the empty and full bits but keeps bit 3; full is set again once
                // count reaches capacity.
                p[6] = (byte)((p[6] & 252) | (*count == cap ? 2 : 0));
                return p[6];
            }
        }

        // Takes the head off; an empty queue gives 0.
        internal static uint Queue_Pop(byte* p, byte size)
        {
            lock (queuelock)
            {
                ushort* count = (ushort*)(p + 12);
                if (*count == 0)
                    return 0;
                ushort* head = (ushort*)(p + 8);
                byte* buf = *(byte**)(p + 16);
                uint el = size == 1 ? buf[*head] : ((uint*)buf)[*head];
                *head = (ushort)((*head + 1) % *(ushort*)(p + 4));
                (*count)--;
                // Setting bit 0 when the last element leaves is what CommandQueue.IsEmpty tests.
                p[6] = (byte)((p[6] & 252) | (*count == 0 ? 1 : 0));
                return el;
            }
        }

        internal static byte Queue_Push(spcQueue.ByteQueue* b, byte el)
        {
            return Queue_Push((byte*)b, el, 1, false);
        }

        internal static byte Queue_Pop(spcQueue.ByteQueue* b)
        {
            return (byte)Queue_Pop((byte*)b, 1);
        }

        internal static void OstreamPut(std.ostream* stream, sbyte c)
        {
            OstreamWrite(stream, &c, 1L);
        }

        // Opens the threaded port's handle with the line settings kept in its DCB at 68.
        internal static byte COMPort_Open(COM_Port.COMPort* b, char* path, uint rate, byte bytesize, byte parity, byte stopbits, uint inqueue, uint outqueue)
        {
            byte* p = (byte*)b;
            void* handle = OpenPortFile(path, null);
            // An invalid handle value returns 2 and leaves the stored handle untouched.
            if (handle == (void*)(-1))
                return 2;
            *(void**)(p + 116) = handle;
            SetupComm(handle, inqueue, outqueue);
            _DCB* dcb = (_DCB*)(p + 68);
            // Reading the current state first keeps every DCB field except the four replaced
            // below.
            GetCommState(handle, dcb);
            dcb->BaudRate = rate;
            dcb->ByteSize = bytesize;
            dcb->Parity = parity;
            dcb->StopBits = stopbits;
            // Flag 65 records whether the settings took; COMPort_PrepareReader acts only when it
            // is set. On failure, 3 is returned with the handle still stored.
            p[65] = SetCommState(handle, dcb) != 0 ? (byte)1 : (byte)0;
            return p[65] != 0 ? (byte)0 : (byte)3;
        }

        // The reader waits for received characters (EV_RXCHAR).
        internal static void COMPort_PrepareReader(COM_Port.COMPort* b)
        {
            byte* p = (byte*)b;
            if (p[65] != 0)
                SetCommMask(*(void**)(p + 116), 1u);
        }

        // Reads the file into the code buffer, padded with 0xFF to whole words and at least extendtosize.
        internal static byte Code_Load(Term_Firm.Code_t* code, char* filepath, uint extendtosize)
        {
            byte[] data;
            try
            {
                data = File.ReadAllBytes(new string(filepath));
            }
            catch (Exception)
            {
                return 1;
            }
            // Rounds up to a multiple of 4: a 10-byte file with extendtosize 0 gives 12, and a
            // 5-byte file with extendtosize 16 gives 16.
            uint size = (Math.Max((uint)data.Length, extendtosize) + 3u) & ~3u;
            byte* buf = (byte*)NewArray(size);
            Marshal.Copy(data, 0, (IntPtr)buf, data.Length);
            for (uint i = (uint)data.Length; i < size; i++)
                buf[i] = 0xFF;
            // The previous buffer is freed before the new size, pointer and loaded flag are
            // written. A read error returns 1 earlier and leaves the code unchanged.
            Code_Free(code);
            byte* p = (byte*)code;
            *(uint*)p = size;
            *(byte**)(p + 16) = buf;
            p[8] = 1;
            return 0;
        }

        // STM32 system bootloader (AN3155): ACK 0x79, NACK 0x1F, each command byte followed by its complement.
        internal static bool StAck(COM_Port.COMPort* port, uint timeout)
        {
            byte ack = 0;
            // Only a single 0x79 within the timeout counts; a NACK, another byte or silence all
            // give false.
            return port->Read(&ack, 1, timeout) == 1 && ack == 0x79;
        }

        internal static bool StSync(COM_Port.COMPort* port)
        {
            // Sends 0x7F, the bootloader's sync byte, and waits up to one second for its ACK.
            byte sync = 0x7F;
            port->Write(&sync, 1);
            return StAck(port, 1000);
        }

        internal static bool StCommand(COM_Port.COMPort* port, byte cmd)
        {
            byte* buf = stackalloc byte[2];
            buf[0] = cmd;
            // For example, command 0x21 goes out as 21 DE.
            buf[1] = (byte)~cmd;
            port->Write(buf, 2);
            return StAck(port, 1000);
        }

        internal static bool StAddress(COM_Port.COMPort* port, uint address)
        {
            byte* buf = stackalloc byte[5];
            buf[4] = 0;
            for (int i = 0; i < 4; i++)
            {
                // The address is sent most significant byte first, followed by the XOR of its four
                // bytes, so 0x08000000 sends 08 00 00 00 08.
                buf[i] = (byte)(address >> (24 - 8 * i));
                buf[4] ^= buf[i];
            }
            port->Write(buf, 5);
            return StAck(port, 1000);
        }

        internal static bool StGo(COM_Port.COMPort* port, uint address)
        {
            // The address is sent only if the Go command itself was ACKed.
            return StCommand(port, 0x21) && StAddress(port, address);
        }

        // Extended Erase (0x44) of the listed pages.
        internal static byte TSensor_ErasePageList(TSensor.TSensor_t* b, ushort* list, byte pages)
        {
            COM_Port.COMPort* port = b->port;
            if (!StCommand(port, 0x44))
                return 1;
            // The frame is a two-byte count of pages minus one, then two bytes per page number,
            // then the XOR of all of them. One page numbered 3 gives 00 00 00 03 03.
            uint len = 2u + 2u * pages;
            byte* buf = stackalloc byte[(int)len + 1];
            buf[0] = (byte)((pages - 1) >> 8);
            buf[1] = (byte)(pages - 1);
            for (int i = 0; i < pages; i++)
            {
                buf[2 + 2 * i] = (byte)(list[i] >> 8);
                buf[3 + 2 * i] = (byte)list[i];
            }
            buf[len] = 0;
            for (uint i = 0; i < len; i++)
                buf[len] ^= buf[i];
            port->Write(buf, len + 1);
            // The erase gets 5 seconds to be ACKed; 1 means the command was refused and 2 means
            // the page list was not acknowledged.
            return StAck(port, 5000) ? (byte)0 : (byte)2;
        }
    }
}
