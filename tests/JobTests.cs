/*
 * Runs each dispatcher job end to end against a sensor.py process reached through its own COM
 * port. A test starts the process with the device state it needs, connects a dispatcher, and sends
 * one or more TSensorCommand values. It then waits through StandIn.Run for the FormCommand the job
 * posts when done. Assertions read results from the sensor's work_copy, cur_measure_copy or the
 * status string, and most tests end with StandIn.Stop so the loop thread is joined and disposed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using COM_Port;
using LLS_Structs;
using MainThread;
using TSensor;
using Xunit;

namespace Configurator.Tests
{
    // Each job as the window runs it: a command to the dispatcher, then what it posts.
    public unsafe class JobTests
    {
        [Fact]
        public void ScanFindsThePortThatExistsAndNotAnother()
        {
            using (var standin = new StandIn())
            {
                var dispatcher = standin.Connect();
                StandIn.Run(dispatcher, FormCommand.tscQueryPorts, TSensorCommand.tscScanPorts);
                Assert.True(COMPort.CheckPortExists(standin.Port));
                // StandIn hands out port numbers upward from 11, one per instance, so 250 has no
                // port file here.
                Assert.False(COMPort.CheckPortExists(250));
                StandIn.Stop(dispatcher);
            }
        }

        [Fact]
        public void ConnectFillsTheCopiesAndACommandSentMeanwhileRunsAfterIt()
        {
            using (var standin = new StandIn("--address 3 --model SM16067 --temperature -57 --interval 12"))
            {
                var dispatcher = standin.Connect(3);
                // tscReadSpecInfo is queued while tscConnect is still running; the expected order
                // shows it runs only after the connect's three status posts and tscCheckTypes.
                var posted = StandIn.Run(dispatcher, FormCommand.fcFillSpecInfo, TSensorCommand.tscConnect, TSensorCommand.tscReadSpecInfo);
                Assert.Equal(new[] { FormCommand.fcFillStatusText, FormCommand.fcFillStatusText, FormCommand.fcFillStatusText, FormCommand.tscCheckTypes, FormCommand.fcFillSpecInfo }, posted.ToArray());
                // Model, interval and temperature all come from the process arguments, so these
                // checks show the connect filled the copies from the device.
                Assert.Equal("SM16067", Module1.Cp1251ToString(dispatcher.sensor->work_copy.passport.model, 16));
                Assert.Equal(12, dispatcher.sensor->work_copy.config.interval);
                Assert.Equal(-57, dispatcher.sensor->cur_measure_copy);
                StandIn.Stop(dispatcher);
            }
        }

        [Fact]
        public void PassportWrittenIsReadBack()
        {
            using (var standin = new StandIn("--serial 0001"))
            {
                var dispatcher = standin.Connect();
                StandIn.Run(dispatcher, FormCommand.fcFillPassport, TSensorCommand.tscReadPassport);
                // The write sends temp_copy, so it starts from the passport just read and changes
                // only the serial, a Cyrillic string round-tripped through cp1251 in a 16-byte
                // field.
                dispatcher.sensor->temp_copy.passport = dispatcher.sensor->work_copy.passport;
                Module1.StringToCp1251("Т-4711", dispatcher.sensor->temp_copy.passport.serial, 16);
                StandIn.Run(dispatcher, FormCommand.fcFillPassport, TSensorCommand.tscWritePassport, TSensorCommand.tscReadPassport);
                Assert.Equal("Т-4711", Module1.Cp1251ToString(dispatcher.sensor->work_copy.passport.serial, 16));
                StandIn.Stop(dispatcher);
            }
        }

        [Fact]
        public void ConfigurationWrittenTakesEffectAfterTheResetAndIsReadBackWithItsCrc()
        {
            using (var standin = new StandIn("--address 1"))
            {
                var dispatcher = standin.Connect();
                Parameters* config = &dispatcher.sensor->temp_copy.config;
                Module1.Parameters_Construct(config);
                config->address = 4;
                config->interval = 42;
                // Address 4 differs from the 1 the process started with; after fcWriteSucceeded
                // the process must log a reset, and the dispatcher's addr must follow to 4.
                var posted = StandIn.Run(dispatcher, FormCommand.fcWriteSucceeded, TSensorCommand.tscWriteParams);
                Assert.DoesNotContain(FormCommand.fcReadFailed, posted);
                Assert.True(standin.WaitLine("reset"));
                Assert.Equal(4, dispatcher.sensor->addr);
                // Clearing work_copy first means the interval and crc checked below can only come
                // from the read, not from what was written.
                dispatcher.sensor->work_copy.config = default(Parameters);
                StandIn.Run(dispatcher, FormCommand.fcFillConfig, TSensorCommand.tscReadParams);
                Assert.Equal(42, dispatcher.sensor->work_copy.config.interval);
                // The stored crc must equal the one computed over the parameters just read.
                Assert.Equal(Module1.Parameters_CalcCrc(&dispatcher.sensor->work_copy.config), dispatcher.sensor->work_copy.config.crc);
                StandIn.Stop(dispatcher);
            }
        }

        [Fact]
        public void TemperatureIsRead()
        {
            using (var standin = new StandIn("--temperature 231"))
            {
                var dispatcher = standin.Connect();
                StandIn.Run(dispatcher, FormCommand.fcFillCurTemperature, TSensorCommand.tscReadMeasure);
                Assert.Equal(231, dispatcher.sensor->cur_measure_copy);
                StandIn.Stop(dispatcher);
            }
        }

        [Fact]
        public void SpecInfoWrittenIsReadBack()
        {
            using (var standin = new StandIn())
            {
                var dispatcher = standin.Connect();
                // The mixed Cyrillic, digits and punctuation must survive cp1251 in both
                // directions through the 64-byte text field.
                Module1.StringToCp1251("Склад 3, ёмкость", dispatcher.sensor->temp_copy.specinfo.text, 64);
                StandIn.Run(dispatcher, FormCommand.fcFillSpecInfo, TSensorCommand.tscWriteSpecInfo, TSensorCommand.tscReadSpecInfo);
                Assert.Equal("Склад 3, ёмкость", Module1.Cp1251ToString(dispatcher.sensor->work_copy.specinfo.text, 64));
                StandIn.Stop(dispatcher);
            }
        }

        [Fact]
        public void MeasurePageIsRead()
        {
            // Builds 128 hex digits for 64 bytes valued i * 3: for example, i = 5 gives "0f" and i
            // = 63 gives 189, "bd". Every value fits in a byte, so the cast below loses nothing.
            string page = string.Concat(Enumerable.Range(0, 64).Select(i => (i * 3).ToString("x2")));
            using (var standin = new StandIn("--mpage " + page))
            {
                var dispatcher = standin.Connect();
                StandIn.Run(dispatcher, FormCommand.fcFillMPage, TSensorCommand.tscCurTPageIO);
                for (int i = 0; i < 64; i++)
                    Assert.Equal((byte)(i * 3), dispatcher.sensor->work_copy.mpage.data[i]);
                StandIn.Stop(dispatcher);
            }
        }

        [Fact]
        public void AutoSendIntervalIsSet()
        {
            using (var standin = new StandIn("--interval 10"))
            {
                var dispatcher = standin.Connect();
                // Only the interval in temp_copy is changed; the read afterwards must show 25 in
                // place of the 10 the process started with.
                dispatcher.sensor->temp_copy.config.interval = 25;
                StandIn.Run(dispatcher, FormCommand.fcFillConfig, TSensorCommand.tscSetAutoSendInterval, TSensorCommand.tscReadParams);
                Assert.Equal(25, dispatcher.sensor->work_copy.config.interval);
                StandIn.Stop(dispatcher);
            }
        }

        [Fact]
        public void ResetReachesTheSensor()
        {
            using (var standin = new StandIn())
            {
                var dispatcher = standin.Connect();
                // No form command is awaited here; the reset line the process prints is the only
                // evidence checked.
                dispatcher.SendCommand(TSensorCommand.tscResetDevice);
                Assert.True(standin.WaitLine("reset"));
                StandIn.Stop(dispatcher);
            }
        }

        [Fact]
        public void FirmwareIsUploadedAndTheSensorAnswersAgain()
        {
            string file = Path.GetTempFileName();
            string flash = Path.GetTempFileName();
            var image = new byte[3001];
            // A fixed seed makes the 3001-byte image the same on every run.
            new Random(7).NextBytes(image);
            File.WriteAllBytes(file, image);
            // --flash-out names the file the process saves its flash into, which is compared with
            // the image below.
            using (var standin = new StandIn("--flash-size 8192 --flash-out " + flash))
            {
                var dispatcher = standin.Connect();
                dispatcher.firmware_path = file;
                StandIn.Run(dispatcher, FormCommand.fcWriteSucceeded, TSensorCommand.tscUploadFirmware);
                byte[] saved = File.ReadAllBytes(flash);
                Assert.Equal(image, saved.Take(3001).ToArray());
                // The three bytes after the image must still read 0xFF, so nothing past the
                // image's length was written.
                Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF }, saved.Skip(3001).Take(3).ToArray());
                // A read after the upload must complete, showing the port was reopened for normal
                // traffic after the bootloader session.
                StandIn.Run(dispatcher, FormCommand.fcFillCurTemperature, TSensorCommand.tscReadMeasure);
                StandIn.Stop(dispatcher);
            }
        }

        [Fact]
        public void MissingFirmwareFileFails()
        {
            using (var standin = new StandIn())
            {
                var dispatcher = standin.Connect();
                // Nothing creates none.bin in PortDir, so FirmWare_Load fails and UploadFirmware
                // posts fcReadFailed with the file-read status.
                dispatcher.firmware_path = Path.Combine(StandIn.PortDir, "none.bin");
                StandIn.Run(dispatcher, FormCommand.fcReadFailed, TSensorCommand.tscUploadFirmware);
                Assert.Equal("Не удалось прочитать файл прошивки", dispatcher.StatusString());
                StandIn.Stop(dispatcher);
            }
        }

        [Fact]
        public void AbortQueuedBehindAWaitingCommandEndsTheRunningJobAndTheWaitingCommandRuns()
        {
            using (var standin = new StandIn("--address 1"))
            {
                // Address 2 does not match the process's --address 1, so the connect sent next
                // gets no answer and keeps waiting.
                var dispatcher = standin.Connect(2);
                dispatcher.SendCommand(TSensorCommand.tscConnect);
                // The pause lets the dispatcher take up the connect before the address is set to 1
                // for the commands queued behind it.
                Thread.Sleep(150);
                dispatcher.sensor->addr = 1;
                // tscAbortTask is queued after tscReadMeasure; the read must still post
                // fcFillCurTemperature, and the abandoned connect must not report fcConnectFailed.
                var posted = StandIn.Run(dispatcher, FormCommand.fcFillCurTemperature, TSensorCommand.tscReadMeasure, TSensorCommand.tscAbortTask);
                Assert.DoesNotContain(FormCommand.fcConnectFailed, posted);
                StandIn.Stop(dispatcher);
            }
        }

        [Fact]
        public void NoAnswerIsReportedWithTheSensorsText()
        {
            using (var standin = new StandIn("--address 1"))
            {
                // Address 9 gets no answer from a process set up as address 1, which ends in
                // fcReadFailed and the no-answer status text.
                var dispatcher = standin.Connect(9);
                StandIn.Run(dispatcher, FormCommand.fcReadFailed, TSensorCommand.tscReadParams);
                Assert.Equal("Нет ответа от датчика", dispatcher.StatusString());
                StandIn.Stop(dispatcher);
            }
        }

        [Fact]
        public void AMissingPortIsReportedUnavailable()
        {
            // Unlike StandIn.Connect, no port is opened here, so the job must report
            // fcPortUnavailable.
            var dispatcher = new Dispatcher();
            dispatcher.Run();
            StandIn.Run(dispatcher, FormCommand.fcPortUnavailable, TSensorCommand.tscReadParams);
            Assert.Equal("Порт недоступен", dispatcher.StatusString());
            StandIn.Stop(dispatcher);
        }

        [Fact]
        public void TerminateEndsTheLoopAndReleasesItsParts()
        {
            var dispatcher = new Dispatcher();
            dispatcher.Run();
            dispatcher.SendCommand(TSensorCommand.tscTerminate);
            // The loop thread must end within 2 seconds and have released its parts already, so
            // the Dispose that follows finds inited false and returns at once.
            Assert.True(dispatcher.self.Join(2000));
            Assert.False(dispatcher.Inited());
            dispatcher.Dispose();
        }
    }
}
