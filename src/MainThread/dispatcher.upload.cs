using System;
using System.Runtime.InteropServices;
using Configurator;
using Term_Firm;
using ST_Boot;

namespace MainThread
{
  partial class Dispatcher
  {
    /// <summary>
    /// The firmware file that tscUploadFirmware loads; the form sets it before it sends the command.
    /// </summary>
    public string firmware_path;

    /// <summary>
    /// Runs once, from the loop's end or from Dispose, whichever comes first.
    /// </summary>
    unsafe void Deinit()
    {
      lock (this)
      {
        if (!inited)
          return;
        inited = false;
        port->Close();
        Module1.CloseHandle((void*)Event);
        Module1.DeleteArray(*(void**)((byte*)command_fifo + 16));
        Module1.DeleteArray(*(void**)((byte*)form_fifo + 16));
        Marshal.FreeHGlobal((IntPtr)command_fifo);
        Marshal.FreeHGlobal((IntPtr)sensor);
        Marshal.FreeHGlobal((IntPtr)form_fifo);
        Marshal.FreeHGlobal((IntPtr)port);
      }
    }

    /// <summary>
    /// Loads the file, then through the sensor's bootloader on the same port (even parity): erase,
    /// write, verify and go. The port is reopened for LLS afterwards, whatever the outcome.
    /// </summary>
    public unsafe void UploadFirmware()
    {
      busy = true;

      statestr = "Загрузка прошивки";
      form_fifo->Add(FormCommand.fcFillStatusText);

      FirmWare_t* firmware = (FirmWare_t*)Marshal.AllocHGlobal(sizeof(FirmWare_t));
      Module1.FirmWare_Construct(firmware);
      Code_t* code = &firmware->code;
      bool done = false;
      byte loaded;
      fixed (char* path = firmware_path ?? "")
        loaded = Module1.FirmWare_Load(firmware, path, 0);
      if (loaded != 0)
        statestr = "Не удалось прочитать файл прошивки";
      else
      {
        byte num = port->GetPortNum();
        uint rate = port->GetRate();
        uint size = Module1.Code_GetSize(code);
        byte* data = Module1.Code_GetData(code);
        ST_Loader loader = new ST_Loader();
        ST_PortSettings settings = new ST_PortSettings();
        settings.port = port;
        if (port->Open(num, rate, 2) != 0 || !Module1.StSync(port))
          statestr = "Загрузчик не отвечает";
        else if (Module1.TSensor_ErasePages(sensor, 0x08000000u, size) != 0)
          statestr = "Ошибка стирания памяти";
        else if (Module1.ST_Loader_Write(&loader, data, size, settings, 0x08000000u) != 0)
          statestr = "Ошибка записи прошивки";
        else if (Module1.ST_Loader_Verify(&loader, data, size, settings, 0x08000000u) != 0)
          statestr = "Ошибка проверки прошивки";
        else if (!Module1.StGo(port, 0x08000000u))
          statestr = "Ошибка запуска прошивки";
        else
        {
          statestr = "Прошивка загружена";
          done = true;
        }
        port->Open(num, rate, 0);
      }
      Module1.Code_Release(code);
      Marshal.FreeHGlobal((IntPtr)firmware);

      form_fifo->Add(FormCommand.fcFillStatusText);
      form_fifo->Add(done ? FormCommand.fcWriteSucceeded : FormCommand.fcReadFailed);
      busy = false;
    }
  }
}
