/*
 * Runs a command loop on its own thread that turns sensor commands into background job threads and
 * reports their results through a second queue. Callers post a TSensorCommand with SendCommand,
 * which appends it to an unmanaged command queue and releases a semaphore. Func waits on that
 * semaphore, takes the queue head and starts the matching job method on curtask. Each job sets
 * busy, talks to the device through the shared sensor and port structures, puts status text in
 * statestr and posts FormCommand values to form_fifo, which the form side drains with
 * GetFormCommand. A tscTerminate command ends the loop and runs Cleanup.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using spcQueue;
using TSensor;
using LLS_Structs;
using COM_Port;

namespace MainThread
{
  partial class Dispatcher : IDisposable
  {

    /// <summary>
    /// Capacity of both queues and the semaphore's maximum count, so changing it changes all three
    /// limits together.
    /// </summary>
    public static byte max_command_count = 15;

    /// <summary>
    /// Thread running Func; curtask holds the most recently created job thread, which Func checks
    /// with IsAlive before starting another.
    /// </summary>
    public Thread self;
    public Thread curtask;

    /// <summary>
    /// Set by every job method on entry and cleared on each of its exit paths; Func reads it
    /// together with curtask.IsAlive to decide whether a job is still running.
    /// </summary>
    public bool busy;

    /// <summary>
    /// Unmanaged structures from AllocHGlobal; the sensor gets the same port pointer, so its device
    /// I/O and the port checks here share one port.
    /// </summary>
    public unsafe TSensor_t *sensor;
    public unsafe COMPort *port;
    unsafe CommandQueue *command_fifo;
    /// <summary>
    /// Semaphore handle whose count tracks commands posted to command_fifo, letting Func block
    /// instead of polling.
    /// </summary>
    unsafe IntPtr Event;

    TSensorStatus status, prev_status;
    bool inited;
    /// <summary>
    /// Text shared with the form; jobs set it before posting fcFillStatusText or a failure message,
    /// and the form reads it through StatusString.
    /// </summary>
    string statestr;

    /// <summary>
    /// Outbound queue of FormCommand messages, filled by job threads and read by the form.
    /// </summary>
    unsafe FormQueue *form_fifo;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr CreateSemaphoreW(IntPtr lpSemaphoreAttributes, int lInitialCount, int lMaximumCount, string lpName);

    [DllImport("kernel32.dll")]
    static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

    [DllImport("kernel32.dll")]
    static extern bool ReleaseSemaphore(IntPtr hSemaphore, int lReleaseCount, IntPtr lpPreviousCount);

    [DllImport("kernel32.dll")]
    static extern void Sleep(uint dwMilliseconds);

    public unsafe Dispatcher()
    {
      inited = false;

      // AllocHGlobal returns uninitialized memory, so each block is immediately overwritten with a
      // freshly constructed value before use.
      command_fifo = (CommandQueue*)Marshal.AllocHGlobal(sizeof(CommandQueue));
      *command_fifo = new CommandQueue(max_command_count, true);
      sensor = (TSensor_t*)Marshal.AllocHGlobal(sizeof(TSensor_t));
      *sensor = new TSensor_t();
      form_fifo = (FormQueue*)Marshal.AllocHGlobal(sizeof(FormQueue));
      *form_fifo = new FormQueue(max_command_count, true);
      port = (COMPort*)Marshal.AllocHGlobal(sizeof(COMPort));
      *port = new COMPort(8000, 8000);

      // Linking the port here means every sensor read or write below goes through this one
      // COMPort.
      sensor->port = port;

      // Initial count 0 makes Func block until the first SendCommand; the maximum equals the queue
      // capacity.
      Event = CreateSemaphoreW(IntPtr.Zero, 0, max_command_count, null);
      if (Event == new IntPtr(-1))
        status = TSensorStatus.rfFail;
      status = TSensorStatus.rfInProgress;
      prev_status = TSensorStatus.rfInProgress;

      busy = false;

      inited = true;
    }

    void Cleanup()
    {
      // Teardown is delegated to Deinit; both the end of Func and Dispose(true) reach it.
      Deinit();
    }

    public unsafe void Func()
    {
      bool terminate = false;
      while (!terminate)
      {
        // An infinite wait; a result other than 0 (signalled) records rfFail but the loop still
        // goes on to inspect the queue.
        if (WaitForSingleObject(Event, unchecked((uint)-1)) != 0)
          status = TSensorStatus.rfFail;

        // A signal with no queued command is simply consumed and the loop waits again.
        if (command_fifo->IsEmpty())
          continue;
        else
        {
          TSensorCommand command = command_fifo->GetHead();

          // While a job runs, only abort, terminate and tscOpenPassportIO get through. Any other
          // command goes back to the tail with a fresh signal, so the commands queued behind it are
          // still reached, and it is retried after them; the short sleep keeps the loop from
          // spinning while it waits.
          if (curtask.IsAlive || busy)
          {
            switch (command)
            {
              case TSensorCommand.tscAbortTask:
              case TSensorCommand.tscTerminate:
              // tscOpenPassportIO passes the gate but has no case in the switch below, so it ends
              // in the default branch and does nothing.
              case TSensorCommand.tscOpenPassportIO:
                break;
              default:
                ReturnCommand(command);
                Sleep(10);
                continue;
            }
          }

          switch (command)
          {
            // Each job gets a new background thread, so it never holds the process open on exit;
            // the name only labels the thread.
            case TSensorCommand.tscReadMeasure:
              curtask = new Thread(ReadMeasure);
              curtask.IsBackground = true;
              curtask.Name = "MeasureRead";
              curtask.Start();
              break;
            case TSensorCommand.tscReadPassport:
              curtask = new Thread(ReadPassport);
              curtask.IsBackground = true;
              curtask.Name = "PassportRead";
              curtask.Start();
              break;
            case TSensorCommand.tscWritePassport:
              curtask = new Thread(WritePassport);
              curtask.IsBackground = true;
              curtask.Name = "PassportWrite";
              curtask.Start();
              break;
            case TSensorCommand.tscReadParams:
              curtask = new Thread(ReadParams);
              curtask.IsBackground = true;
              curtask.Name = "ParamsRead";
              curtask.Start();
              break;
            case TSensorCommand.tscWriteParams:
              curtask = new Thread(WriteParams);
              curtask.IsBackground = true;
              curtask.Name = "ParamsWrite";
              curtask.Start();
              break;
            case TSensorCommand.tscSetAutoSendInterval:
              curtask = new Thread(SetAutoSendInterval);
              curtask.IsBackground = true;
              curtask.Name = "AutoSendTimeSet";
              curtask.Start();
              break;
            case TSensorCommand.tscResetDevice:
              curtask = new Thread(ResetDevice);
              curtask.IsBackground = true;
              curtask.Name = "DeviceReset";
              curtask.Start();
              break;
            case TSensorCommand.tscConnect:
              curtask = new Thread(Connect);
              curtask.IsBackground = true;
              curtask.Name = "DeviceConnect";
              curtask.Start();
              break;
            case TSensorCommand.tscAbortTask:
              // Aborting stops the current job thread and clears busy, so the next queued command
              // passes the gate above.
              if (curtask.IsAlive || busy)
              {
                curtask.Abort();
                busy = false;
              }
              break;
            case TSensorCommand.tscUploadFirmware:
              curtask = new Thread(UploadFirmware);
              curtask.IsBackground = true;
              curtask.Name = "FirmwareLoad";
              curtask.Start();
              break;
            case TSensorCommand.tscReadSpecInfo:
              curtask = new Thread(ReadSpecInfo);
              curtask.IsBackground = true;
              curtask.Name = "SpecInfoRead";
              curtask.Start();
              break;
            case TSensorCommand.tscWriteSpecInfo:
              curtask = new Thread(WriteSpecInfo);
              curtask.IsBackground = true;
              curtask.Name = "SpecInfoWrite";
              curtask.Start();
              break;
            case TSensorCommand.tscCurTPageIO:
              curtask = new Thread(ReadCurMPage);
              curtask.IsBackground = true;
              curtask.Name = "CurMeasurePageRead";
              curtask.Start();
              break;
            case TSensorCommand.tscScanPorts:
              curtask = new Thread(ScanPorts);
              curtask.IsBackground = true;
              curtask.Name = "PortsScan";
              curtask.Start();
              break;
            case TSensorCommand.tscTerminate:
              terminate = true;
              break;
            case TSensorCommand.tscDropCommand:
              // busy is held true only around removing the queue's head entry and is cleared right
              // after.
              busy = true;
              command_fifo->RemoveHead();
              busy = false;
              break;
            default:
              break;
          }
        }
      }
      // On terminate with a job still running, the port is disconnected and closed first so a job
      // waiting on I/O can return, then it gets 200 ms plus up to 300 ms of Join before it is
      // aborted.
      if (busy)
      {
        port->Disconnect();
        port->Close();
        Sleep(200);
        curtask.Join(300);
        if (curtask.IsAlive)
          curtask.Abort();
        busy = false;
      }
      Cleanup();
    }

    public void Run()
    {
      // The dispatcher thread is a background thread, so it does not keep the process alive.
      self = new Thread(Func);
      self.Name = "Dispatcher";
      self.IsBackground = true;
      self.Start();

      // Gives curtask an unstarted thread, whose IsAlive is false, so the busy gate in Func meets
      // a thread object on the first command; this thread is never started here, and tscConnect
      // creates a new one.
      curtask = new Thread(Connect);
      curtask.IsBackground = true;
      curtask.Name = "DeviceConnect";
    }

    public unsafe void SendCommand(TSensorCommand command)
    {
      command_fifo->Add(command);
      // One release per queued command keeps the semaphore count in step with the queue length.
      ReleaseSemaphore(Event, 1, IntPtr.Zero);
    }

    public unsafe void SendFormCommand(FormCommand command)
    {
      // Posts to the form queue without touching the semaphore, which only paces the command loop.
      form_fifo->Add(command);
    }

    public unsafe FormCommand GetFormCommand()
    {
      return form_fifo->GetHead();
    }

    public unsafe void ReadPassport()
    {
      busy = true;

      // Reads into work_copy with a 500 ms timeout; 0 means success, and any other value leaves an
      // error text in state_cstr.
      if (sensor->ReadPassport(&sensor->work_copy, 500) == 0)
      {
        form_fifo->Add(FormCommand.fcFillPassport);
        busy = false;
      }
      else
      {
        // statestr is set before fcFillStatusText is queued, so the form reads the new text when
        // it handles that message.
        statestr = new string(sensor->state_cstr.c_str());
        form_fifo->Add(FormCommand.fcFillStatusText);
        form_fifo->Add(FormCommand.fcReadFailed);
        busy = false;
      }
    }

    public unsafe void WritePassport()
    {
      busy = true;

      // Writes from temp_copy, the copy the form is expected to have filled; the result is
      // ignored.
      sensor->WritePassport(&sensor->temp_copy, 500);

      busy = false;
    }

    public unsafe void ReadParams()
    {
      busy = true;

      statestr = "Чтение конфигурации";
      form_fifo->Add(FormCommand.fcFillStatusText);

      // If the port is gone, CheckPort has already posted the port-unavailable messages, so the
      // job only has to clear busy and return.
      if (!CheckPort(port->GetPortNum()))
      {
        busy = false;
        return;
      }

      if (sensor->ReadParams(&sensor->work_copy, 500) != 0)
      {
        statestr = new string(sensor->state_cstr.c_str());
        form_fifo->Add(FormCommand.fcFillStatusText);

        form_fifo->Add(FormCommand.fcReadFailed);

        busy = false;
      }
      else
      {
        // On success two messages go out in order: the type check first, then the config fill.
        form_fifo->Add(FormCommand.tscCheckTypeComboBoxWithSensor);

        form_fifo->Add(FormCommand.fcFillConfig);
        busy = false;
      }
    }

    /// <summary>
    /// Runs read passport, read params, write params from temp_copy, then a device reset,
    /// rechecking the port before each step. The first failure posts the sensor's error text with
    /// fcReadFailed and stops, even when the failed step was a write or reset. Only a full pass
    /// posts fcWriteSucceeded.
    /// </summary>
    public unsafe void WriteParams()
    {
      busy = true;

      statestr = "Запись конфигурации в устройство";
      form_fifo->Add(FormCommand.fcFillStatusText);

      if (!CheckPort(port->GetPortNum()))
      {
        busy = false;
        return;
      }

      if (sensor->ReadPassport(&sensor->work_copy, 500) != 0)
      {
        statestr = new string(sensor->state_cstr.c_str());
        form_fifo->Add(FormCommand.fcFillStatusText);

        form_fifo->Add(FormCommand.fcReadFailed);

        busy = false;
        return;
      }

      if (!CheckPort(port->GetPortNum()))
      {
        busy = false;
        return;
      }

      if (sensor->ReadParams(&sensor->work_copy, 500) != 0)
      {
        statestr = new string(sensor->state_cstr.c_str());
        form_fifo->Add(FormCommand.fcFillStatusText);

        form_fifo->Add(FormCommand.fcReadFailed);

        busy = false;
        return;
      }

      // A 100 ms pause separates the reads from the write.
      Sleep(100);

      if (!CheckPort(port->GetPortNum()))
      {
        busy = false;
        return;
      }

      if (sensor->WriteParams(&sensor->temp_copy, 500) != 0)
      {
        statestr = new string(sensor->state_cstr.c_str());
        form_fifo->Add(FormCommand.fcFillStatusText);

        form_fifo->Add(FormCommand.fcReadFailed);

        busy = false;
        return;
      }

      if (!CheckPort(port->GetPortNum()))
      {
        busy = false;
        return;
      }

      if (sensor->Reset(1000) != 0)
      {
        statestr = new string(sensor->state_cstr.c_str());
        form_fifo->Add(FormCommand.fcFillStatusText);

        form_fifo->Add(FormCommand.fcReadFailed);

        busy = false;
        return;
      }

      statestr = "Конфигурация записана";
      form_fifo->Add(FormCommand.fcFillStatusText);

      form_fifo->Add(FormCommand.fcWriteSucceeded);

      busy = false;
    }

    public unsafe void ReadSpecInfo()
    {
      busy = true;

      // On failure nothing is posted, so the form gets no message for a failed read here.
      if (sensor->ReadSpecInfo(&sensor->work_copy, 500) == 0)
        form_fifo->Add(FormCommand.fcFillSpecInfo);

      busy = false;
    }

    public unsafe void WriteSpecInfo()
    {
      busy = true;

      // The passport read acts as a device check; if it fails the job ends silently, otherwise the
      // spec info from temp_copy is written after 100 ms and its result ignored.
      if (sensor->ReadPassport(&sensor->work_copy, 500) != 0)
      {
        busy = false;
        return;
      }

      Sleep(100);

      sensor->WriteSpecInfo(&sensor->temp_copy, 500);

      busy = false;
    }

    public unsafe void ReadCurMPage()
    {
      busy = true;

      if (sensor->ReadCurMPage(&sensor->work_copy, 500) == 0)
        form_fifo->Add(FormCommand.fcFillMPage);

      busy = false;
    }

    public unsafe void ReadMeasure()
    {
      busy = true;

      // The measurement goes to cur_measure_copy, not work_copy. On failure the port is checked
      // first, so a missing port reports fcPortUnavailable and a present one reports
      // fcMeasureFailed with the sensor's text.
      if (sensor->ReadCurMeasure(&sensor->cur_measure_copy, 500) != 0)
      {
        if (!CheckPort(port->GetPortNum()))
        {
          busy = false;
          return;
        }

        statestr = new string(sensor->state_cstr.c_str());

        form_fifo->Add(FormCommand.fcMeasureFailed);
        busy = false;
        return;
      }

      form_fifo->Add(FormCommand.fcFillCurTemperature);
      busy = false;
    }

    public unsafe void ResetDevice()
    {
      busy = true;

      // Same passport-read check as WriteSpecInfo; the reset uses a 1000 ms timeout and its result
      // is ignored.
      if (sensor->ReadPassport(&sensor->work_copy, 500) != 0)
      {
        busy = false;
        return;
      }

      Sleep(100);

      sensor->Reset(1000);

      busy = false;
    }

    public unsafe void SetAutoSendInterval()
    {
      busy = true;

      // The result of SetAutoSendInterval is ignored and nothing is posted.
      sensor->SetAutoSendInterval(1000);

      busy = false;
    }

    /// <summary>
    /// Reads passport, params and current measurement in that order, posting a status text before
    /// each. A failure at any stage ends the job with fcConnectFailed, or with the port-unavailable
    /// messages when the port has vanished. Success posts tscCheckTypes.
    /// </summary>
    public unsafe void Connect()
    {
      busy = true;

      statestr = "Чтение информации об устройстве";
      form_fifo->Add(FormCommand.fcFillStatusText);

      if (sensor->ReadPassport(&sensor->work_copy, 500) != 0)
      {
        if (!CheckPort(port->GetPortNum()))
        {
          busy = false;
          return;
        }

        statestr = new string(sensor->state_cstr.c_str());

        form_fifo->Add(FormCommand.fcConnectFailed);

        busy = false;
        return;
      }

      statestr = "Чтение параметров устройства";
      form_fifo->Add(FormCommand.fcFillStatusText);

      if (sensor->ReadParams(&sensor->work_copy, 500) != 0)
      {
        if (!CheckPort(port->GetPortNum()))
        {
          busy = false;
          return;
        }

        statestr = new string(sensor->state_cstr.c_str());

        form_fifo->Add(FormCommand.fcConnectFailed);

        busy = false;
        return;
      }

      statestr = "Чтение текущих измерений";
      form_fifo->Add(FormCommand.fcFillStatusText);

      if (sensor->ReadCurMeasure(&sensor->cur_measure_copy, 500) != 0)
      {
        if (!CheckPort(port->GetPortNum()))
        {
          busy = false;
          return;
        }

        statestr = new string(sensor->state_cstr.c_str());

        form_fifo->Add(FormCommand.fcConnectFailed);

        busy = false;
        return;
      }

      form_fifo->Add(FormCommand.tscCheckTypes);
      busy = false;
    }

    public unsafe void ScanPorts()
    {
      busy = true;

      // After the scan, tscQueryPorts tells the form to collect the port list.
      COMPort.PortScan(1, 250);

      form_fifo->Add(FormCommand.tscQueryPorts);
      busy = false;
    }

    public unsafe bool CheckPort(byte num)
    {
      // The port list is rescanned on every call, so each check reflects ports that appeared or
      // disappeared since the last one.
      COMPort.PortScan(1, 250);

      if (!COMPort.CheckPortExists(num))
      {
        statestr = "Порт недоступен";
        form_fifo->Add(FormCommand.fcFillStatusText);

        form_fifo->Add(FormCommand.fcPortUnavailable);

        return false;
      }

      return true;
    }

    public string StatusString()
    {
      return statestr;
    }

    public void SetStatusString(string str)
    {
      statestr = str;
    }

    public unsafe FormQueue *FormMessageFIFO()
    {
      return form_fifo;
    }

    public bool Inited()
    {
      return inited;
    }

    void SetStatus(TSensorStatus status)
    {
      this.status = status;
    }

    unsafe TSensorCommand GetCommand()
    {
      return command_fifo->GetHead();
    }

    unsafe void ReturnCommand(TSensorCommand command)
    {
      // Re-queues at the tail and signals again, so Func will see this command once more after the
      // others.
      command_fifo->Add(command);
      ReleaseSemaphore(Event, 1, IntPtr.Zero);
    }

    protected virtual void Dispose(bool disposing)
    {
      // Only the explicit Dispose path runs Cleanup; Dispose(false) does nothing.
      if (disposing)
        Cleanup();
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
  }
}
