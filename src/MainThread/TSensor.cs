/*
 * Talks to the temperature sensor over LLS frames. TSensor_t builds a request, writes it, reads an
 * answer of known length and checks its length, CRC and header. Read methods fill a caller-chosen
 * SensorCopy and verify the record's CRC where it has one. Write methods compute that CRC first
 * and expect a one-byte status. WriteParams and Reset also update the struct's own state, so a
 * Reset after WriteParams moves addr to the newly written address.
 */
using System;
using Configurator;
using COM_Port;
using LLS;
using LLS_Structs;

namespace TSensor
{
  enum TSensorCommand
  {
    tscReadMeasure,
    tscReadPassport,
    tscWritePassport,
    tscReadParams,
    tscWriteParams,
    tscSetAutoSendInterval,
    tscResetDevice,
    tscConnect,
    tscAbortTask,
    tscUploadFirmware,
    tscReadSpecInfo,
    tscWriteSpecInfo,
    tscCurTPageIO,
    tscScanPorts,
    tscTerminate,
    tscDropCommand,
    tscOpenPassportIO
  }

  enum TSensorStatus
  {
    rfFail,
    rfInProgress
  }

  /// <summary>
  /// One copy of the sensor's records.
  /// </summary>
  struct SensorCopy
  {
    public GenInfo passport;
    public Parameters config;
    public SpecInfo specinfo;
    public AuxilaryData mpage;
  }

  unsafe struct StateString
  {
    fixed char text[64];

    public char* c_str()
    {
      fixed (char* p = text)
        return p;
    }

    public void Set(string str)
    {
      fixed (char* p = text)
      {
        // Keeps at most 63 characters so the terminator fits in the 64; longer text is cut.
        int n = Math.Min(str.Length, 63);
        for (int i = 0; i < n; i++)
          p[i] = str[i];
        p[n] = '\0';
      }
    }
  }

  /// <summary>
  /// The sensor, talked to in LLS frames: request 0x31, answer 0x3E, then the network address, the
  /// command, the data and the CRC-8. Each method returns 0 on success; otherwise state_cstr tells why.
  /// </summary>
  unsafe struct TSensor_t
  {
    public const byte CmdReadMeasure = 0x06;
    public const byte CmdReadPassport = 0x10;
    public const byte CmdWritePassport = 0x11;
    public const byte CmdReadParams = 0x12;
    public const byte CmdWriteParams = 0x13;
    public const byte CmdReadSpecInfo = 0x14;
    public const byte CmdWriteSpecInfo = 0x15;
    public const byte CmdReadMPage = 0x16;
    public const byte CmdReset = 0x17;
    public const byte CmdSetAutoSendInterval = 0x18;

    public COMPort* port;
    public byte addr;
    public SensorCopy work_copy;
    public SensorCopy temp_copy;
    public short cur_measure_copy;
    public StateString state_cstr;

    /// <summary>
    /// Always returns 1, so a method can end with return Fail(...) as its error code.
    /// </summary>
    byte Fail(string text)
    {
      state_cstr.Set(text);
      return 1;
    }

    byte Request(byte cmd, byte* data, byte len, byte* answer, byte anslen, ushort timeout)
    {
      LLSMessage msg;
      Module1.LLSMessage_Construct(&msg);
      byte* head = stackalloc byte[3];
      head[0] = 0x31;
      head[1] = addr;
      head[2] = cmd;
      Module1.LLSMessage_Append(&msg, head, 3);
      Module1.LLSMessage_Append(&msg, data, len);
      // Completing the frame comes before GetTotalLength, which gives the number of bytes to
      // write.
      Module1.LLSMessage_Complete(&msg);
      uint total = Module1.LLSMessage_GetTotalLength(&msg);
      // A partial write counts as a failure.
      if (port->Write((byte*)&msg, total) != total)
        return Fail("Ошибка записи в порт");
      byte* raw = stackalloc byte[74];
      // Expects exactly anslen + 4 bytes: 3 header bytes, the data and the CRC, so a passport
      // answer is 68 bytes.
      uint got = port->Read(raw, anslen + 4u, timeout);
      if (got == 0)
        return Fail("Нет ответа от датчика");
      return Answer(raw, got, cmd, answer, anslen);
    }

    /// <summary>
    /// Checks an answer frame of got bytes and copies its anslen data bytes.
    /// </summary>
    public byte Answer(byte* raw, uint got, byte cmd, byte* answer, byte anslen)
    {
      // For example, a temperature answer must be 6 bytes; anything cut short by the timeout fails
      // here.
      if (got != anslen + 4u)
        return Fail("Неполный ответ датчика");
      LLSMessage msg;
      Module1.LLSMessage_Construct(&msg);
      Module1.LLSMessage_Append(&msg, raw, (byte)(got - 1));
      // The CRC runs over all bytes except the last, which holds the sensor's CRC.
      if (Module1.LLSMessage_CalcCrc(&msg) != raw[got - 1])
        return Fail("Ошибка контрольной суммы ответа");
      // The header is checked only after the CRC: it must be answer marker 0x3E, then this
      // sensor's address, then the echoed command.
      if (raw[0] != 0x3E || raw[1] != addr || raw[2] != cmd)
        return Fail("Неверный ответ датчика");
      Module1.LLSMessage_Read(&msg, answer, anslen, 0);
      return 0;
    }

    byte Command(byte cmd, byte* data, byte len, ushort timeout)
    {
      byte status;
      // 0 means the sensor accepted the command; any other status byte is reported as a rejection.
      if (Request(cmd, data, len, &status, 1, timeout) != 0)
        return 1;
      return status == 0 ? (byte)0 : Fail("Датчик отклонил команду");
    }

    public byte ReadPassport(SensorCopy* dst, ushort timeout)
    {
      if (Request(CmdReadPassport, null, 0, (byte*)&dst->passport, 64, timeout) != 0)
        return 1;
      if (dst->passport.crc != Module1.GenInfo_CalcCrc(&dst->passport))
        return Fail("Неверная контрольная сумма паспорта");
      return 0;
    }

    public byte WritePassport(SensorCopy* src, ushort timeout)
    {
      // The CRC is written into the caller's record, so temp_copy keeps what was sent.
      src->passport.crc = Module1.GenInfo_CalcCrc(&src->passport);
      return Command(CmdWritePassport, (byte*)&src->passport, 64, timeout);
    }

    public byte ReadParams(SensorCopy* dst, ushort timeout)
    {
      if (Request(CmdReadParams, null, 0, (byte*)&dst->config, 64, timeout) != 0)
        return 1;
      if (dst->config.crc != Module1.Parameters_CalcCrc(&dst->config))
        return Fail("Неверная контрольная сумма конфигурации");
      return 0;
    }

    /// <summary>
    /// The sensor applies a written configuration on reset, so work_copy then holds what it will use.
    /// </summary>
    public byte WriteParams(SensorCopy* src, ushort timeout)
    {
      src->config.crc = Module1.Parameters_CalcCrc(&src->config);
      if (Command(CmdWriteParams, (byte*)&src->config, 64, timeout) != 0)
        return 1;
      // work_copy is updated only after the sensor has accepted the write.
      work_copy.config = src->config;
      return 0;
    }

    public byte ReadSpecInfo(SensorCopy* dst, ushort timeout)
    {
      return Request(CmdReadSpecInfo, null, 0, (byte*)&dst->specinfo, 64, timeout);
    }

    public byte WriteSpecInfo(SensorCopy* src, ushort timeout)
    {
      return Command(CmdWriteSpecInfo, (byte*)&src->specinfo, 64, timeout);
    }

    public byte ReadCurMPage(SensorCopy* dst, ushort timeout)
    {
      return Request(CmdReadMPage, null, 0, (byte*)&dst->mpage, 64, timeout);
    }

    /// <summary>
    /// The temperature in tenths of a degree.
    /// </summary>
    public byte ReadCurMeasure(short* dst, ushort timeout)
    {
      // The two data bytes are copied into the short as they arrive.
      return Request(CmdReadMeasure, null, 0, (byte*)dst, 2, timeout);
    }

    /// <summary>
    /// After a reset the sensor answers at the address of its configuration.
    /// </summary>
    public byte Reset(ushort timeout)
    {
      if (Command(CmdReset, null, 0, timeout) != 0)
        return 1;
      // Takes the address from work_copy, which WriteParams refreshes after a successful write.
      addr = work_copy.config.address;
      return 0;
    }

    /// <summary>
    /// Sends the interval of temp_copy's configuration.
    /// </summary>
    public byte SetAutoSendInterval(ushort timeout)
    {
      // Pins the field so its single byte can be passed as the request data.
      fixed (byte* interval = &temp_copy.config.interval)
        return Command(CmdSetAutoSendInterval, interval, 1, timeout);
    }
  }
}
