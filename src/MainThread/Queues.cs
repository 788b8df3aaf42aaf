/*
 * Wraps Module1's ring-queue functions in three 24-byte structs: a byte queue, a command queue of
 * TSensorCommand values and a form queue of FormCommand values. The last two store their values as
 * 4-byte elements. Each method pins the struct with fixed and passes its address, so all state
 * stays in the raw bytes.
 */
using System.Runtime.InteropServices;
using Configurator;
using TSensor;
using MainThread;

namespace spcQueue
{
  /// <summary>
  /// The byte queue of the threaded port, in the layout of Module1's Queue_* functions.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Size = 24)]
  unsafe struct ByteQueue
  {
    fixed byte raw[24];
  }

  [StructLayout(LayoutKind.Sequential, Size = 24)]
  unsafe struct CommandQueue
  {
    fixed byte raw[24];

    public CommandQueue(byte capacity, bool writefull)
    {
      // Zeroes the bytes before Queue_Construct fills in capacity, mode and buffer.
      this = default(CommandQueue);
      fixed (CommandQueue* q = &this)
        Module1.Queue_Construct(q, capacity, writefull);
    }

    public bool IsEmpty()
    {
      fixed (CommandQueue* q = &this)
        return (Module1.Queue_GetStatus(q) & 1) != 0;
    }

    public void Add(TSensorCommand command)
    {
      fixed (CommandQueue* q = &this)
        Module1.Queue_Push((byte*)q, (uint)command, 4, false);
    }

    public void AddHead(TSensorCommand command)
    {
      // Puts a command ahead of the queued ones; if the queue is full in write-when-full mode, the
      // newest is dropped.
      fixed (CommandQueue* q = &this)
        Module1.Queue_Push((byte*)q, (uint)command, 4, true);
    }

    public TSensorCommand GetHead()
    {
      // Popping also removes the element; RemoveHead only discards it.
      fixed (CommandQueue* q = &this)
        return (TSensorCommand)Module1.Queue_Pop((byte*)q, 4);
    }

    public void RemoveHead()
    {
      fixed (CommandQueue* q = &this)
        Module1.Queue_Pop((byte*)q, 4);
    }
  }

  [StructLayout(LayoutKind.Sequential, Size = 24)]
  unsafe struct FormQueue
  {
    fixed byte raw[24];

    public FormQueue(byte capacity, bool writefull)
    {
      this = default(FormQueue);
      fixed (FormQueue* q = &this)
        Module1.Queue_Construct(q, capacity, writefull);
    }

    public void Add(FormCommand command)
    {
      fixed (FormQueue* q = &this)
        Module1.Queue_Push((byte*)q, (uint)command, 4, false);
    }

    public FormCommand GetHead()
    {
      fixed (FormQueue* q = &this)
        return (FormCommand)Module1.Queue_Pop((byte*)q, 4);
    }
  }
}
