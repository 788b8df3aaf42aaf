/*
 * Starts one sensor.py process per instance, each on its own COM port number inside a folder tied
 * to this test process. Tests use its helpers to wait for the process's log lines, open a
 * Dispatcher on that port, send commands and collect what the dispatcher posts, and shut the
 * dispatcher down. Tests in this assembly run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MainThread;
using TSensor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Configurator.Tests
{
    // Runs stubs/sensor.py on a port of its own in the folder the kernel32 stand-in maps COM ports to.
    sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Incremented before use, so the first port is 11 and each instance gets the next number.
        /// </summary>
        static int nextport = 10;
        public static readonly string Root = FindRoot();
        public static readonly string PortDir = MakePortDir();

        public readonly byte Port;
        public readonly List<string> Lines = new List<string>();
        readonly Process process;

        public StandIn(string args = "")
        {
            Port = (byte)Interlocked.Increment(ref nextport);
            // -u keeps the child's output unbuffered, so log lines reach WaitLine as soon as they
            // are printed.
            var info = new ProcessStartInfo("python3", string.Format("-u \"{0}\" --dir \"{1}\" --port {2} {3}", Path.Combine(Root, "stubs", "sensor.py"), PortDir, Port, args));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            process = Process.Start(info);
            // The handler runs on another thread, hence the lock; a null line marks the end of the
            // stream.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Lines) Lines.Add(e.Data); };
            process.BeginOutputReadLine();
            // The constructor blocks until the process prints ready, so the port exists before any
            // test opens it.
            Assert.True(WaitLine("ready"), "the sensor stand-in did not start");
        }

        public bool WaitLine(string start)
        {
            // Polls up to 100 times at 50 ms, about 5 seconds, matching a prefix of any line seen
            // so far, earlier ones included.
            for (int i = 0; i < 100; i++)
            {
                lock (Lines)
                    if (Lines.Exists(l => l.StartsWith(start)))
                        return true;
                Thread.Sleep(50);
            }
            return false;
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            // Removes the COM plus number file so the port folder does not keep it.
            File.Delete(Path.Combine(PortDir, "COM" + Port));
        }

        static string FindRoot()
        {
            string dir = Path.GetDirectoryName(typeof(StandIn).Assembly.Location);
            // Walks up from the test assembly's folder to the first ancestor holding
            // stubs/sensor.py.
            while (!File.Exists(Path.Combine(dir, "stubs", "sensor.py")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        static string MakePortDir()
        {
            // The folder name carries this process's id, so separate test runs use separate
            // folders.
            string dir = Path.Combine(Path.GetTempPath(), "configurator-ports-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(dir);
            // Set in this process's environment, which sensor.py processes started later inherit.
            Environment.SetEnvironmentVariable("CONFIGURATOR_COM_DIR", dir);
            return dir;
        }

        // A running dispatcher with its port open on this stand-in, as the window connects it.
        public unsafe Dispatcher Connect(byte address = 1)
        {
            var dispatcher = new Dispatcher();
            dispatcher.Run();
            // Mode 0 is the setting UploadFirmware restores after its bootloader session in mode
            // 2.
            Assert.Equal(0, dispatcher.port->Open(Port, 19200, 0));
            dispatcher.sensor->addr = address;
            return dispatcher;
        }

        // Sends the commands and collects what the dispatcher posts until the last one awaited arrives.
        public static List<FormCommand> Run(Dispatcher dispatcher, FormCommand until, params TSensorCommand[] commands)
        {
            foreach (var command in commands)
                dispatcher.SendCommand(command);
            var posted = new List<FormCommand>();
            // Up to 300 passes of 20 ms, about 6 seconds; each pass drains every queued form
            // command before checking for until.
            for (int i = 0; i < 300 && !posted.Contains(until); i++)
            {
                FormCommand command;
                while ((command = dispatcher.GetFormCommand()) != FormCommand.fcNone)
                    posted.Add(command);
                Thread.Sleep(20);
            }
            Assert.Contains(until, posted);
            return posted;
        }

        public static void Stop(Dispatcher dispatcher)
        {
            dispatcher.SendCommand(TSensorCommand.tscTerminate);
            // Joining the loop thread first means Dispose runs after the loop has already ended.
            Assert.True(dispatcher.self.Join(3000));
            dispatcher.Dispose();
        }
    }
}
