using Configurator;

namespace COM_Port
{
  /// <summary>
  /// The port the dispatcher and the sensor share, over Module1's Win32 imports. Reads and writes are
  /// overlapped and wait on one event.
  /// </summary>
  unsafe struct COMPort
  {
    static bool[] present = new bool[256];

    void* handle;
    void* signal;
    byte num;
    uint rate;
    ushort inqueue;
    ushort outqueue;

    public COMPort(ushort inqueue, ushort outqueue)
    {
      handle = (void*)(-1);
      signal = null;
      num = 0;
      rate = 0;
      this.inqueue = inqueue;
      this.outqueue = outqueue;
    }

    static void* OpenByNumber(int num, uint* error)
    {
      fixed (char* name = @"\\.\COM" + num)
        return Module1.OpenPortFile(name, error);
    }

    /// <summary>
    /// 8 data bits, one stop bit; parity 0 is none, 2 even (the bootloader's). 0 is success.
    /// </summary>
    public byte Open(byte num, uint rate, byte parity)
    {
      Close();
      uint error;
      handle = OpenByNumber(num, &error);
      if (handle == (void*)(-1))
        return 1;
      this.num = num;
      this.rate = rate;
      Module1.SetupComm(handle, inqueue, outqueue);
      _DCB dcb = new _DCB();
      dcb.DCBlength = (uint)sizeof(_DCB);
      Module1.GetCommState(handle, &dcb);
      dcb.BaudRate = rate;
      dcb.ByteSize = 8;
      dcb.Parity = parity;
      dcb.StopBits = 0;
      if (Module1.SetCommState(handle, &dcb) == 0)
      {
        Close();
        return 2;
      }
      signal = Module1.CreateEventW(null, 1, 0, null);
      return 0;
    }

    public uint Write(byte* buf, uint len)
    {
      _OVERLAPPED ov = new _OVERLAPPED();
      ov.hEvent = signal;
      uint n = 0;
      // 997 is ERROR_IO_PENDING: the count then comes from GetOverlappedResult.
      if (Module1.WriteFile(handle, buf, len, &n, &ov) == 0 && (Module1.GetLastError() != 997 || Module1.GetOverlappedResult(handle, &ov, &n, 1) == 0))
        return 0;
      return n;
    }

    /// <summary>
    /// Returns what arrived within the timeout, at most len bytes.
    /// </summary>
    public uint Read(byte* buf, uint len, uint timeout)
    {
      _COMMTIMEOUTS timeouts = new _COMMTIMEOUTS();
      timeouts.ReadTotalTimeoutConstant = timeout;
      Module1.SetCommTimeouts(handle, &timeouts);
      _OVERLAPPED ov = new _OVERLAPPED();
      ov.hEvent = signal;
      uint n = 0;
      if (Module1.ReadFile(handle, buf, len, &n, &ov) == 0 && (Module1.GetLastError() != 997 || Module1.GetOverlappedResult(handle, &ov, &n, 1) == 0))
        return 0;
      return n;
    }

    /// <summary>
    /// Stops pending I/O and drops what is buffered (PURGE_TXABORT | PURGE_RXABORT | PURGE_TXCLEAR |
    /// PURGE_RXCLEAR).
    /// </summary>
    public void Disconnect()
    {
      Module1.PurgeComm(handle, 0x0Fu);
    }

    public void Close()
    {
      if (handle != (void*)(-1))
        Module1.CloseHandle(handle);
      if (signal != null)
        Module1.CloseHandle(signal);
      handle = (void*)(-1);
      signal = null;
    }

    public byte GetPortNum()
    {
      return num;
    }

    public uint GetRate()
    {
      return rate;
    }

    /// <summary>
    /// Records which ports exist; a port that answers access denied (5) is present but in use.
    /// </summary>
    public static void PortScan(byte first, byte last)
    {
      for (int n = first; n <= last; n++)
      {
        uint error;
        void* h = OpenByNumber(n, &error);
        present[n] = h != (void*)(-1) || error == 5;
        if (h != (void*)(-1))
          Module1.CloseHandle(h);
      }
    }

    public static bool CheckPortExists(byte num)
    {
      return present[num];
    }
  }
}
