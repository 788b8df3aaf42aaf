/*
 * Checks the parts the jobs rest on: the bounded command queues in both full modes, parsing of a
 * sensor answer frame, the port's read timeout, and the bootloader's erase and verify against a
 * sensor.py process on an even-parity port.
 */
using System;
using System.Diagnostics;
using COM_Port;
using MainThread;
using spcQueue;
using ST_Boot;
using TSensor;
using Xunit;

namespace Configurator.Tests
{
    // The rules the jobs rest on: queues, frames, the port's timeout, the bootloader.
    public unsafe class PartTests
    {
        [Fact]
        public void QueuesKeepTheirFullAndWriteWhenFullRules()
        {
            // Capacity 2 without overwrite refuses both the third Add and the AddHead, so the
            // first two commands come out in order.
            var refusing = new CommandQueue(2, false);
            refusing.Add(TSensorCommand.tscReadPassport);
            refusing.Add(TSensorCommand.tscReadParams);
            refusing.Add(TSensorCommand.tscReadMeasure);
            refusing.AddHead(TSensorCommand.tscConnect);
            Assert.Equal(TSensorCommand.tscReadPassport, refusing.GetHead());
            Assert.Equal(TSensorCommand.tscReadParams, refusing.GetHead());
            Assert.True(refusing.IsEmpty());

            // With overwrite, the third Add drops the oldest entry, leaving ReadParams and
            // ReadMeasure; AddHead then puts Connect in front and drops ReadMeasure from the tail,
            // as the two reads below show.
            var overwriting = new CommandQueue(2, true);
            overwriting.Add(TSensorCommand.tscReadPassport);
            overwriting.Add(TSensorCommand.tscReadParams);
            overwriting.Add(TSensorCommand.tscReadMeasure);
            overwriting.AddHead(TSensorCommand.tscConnect);
            Assert.Equal(TSensorCommand.tscConnect, overwriting.GetHead());
            Assert.Equal(TSensorCommand.tscReadParams, overwriting.GetHead());
            Assert.True(overwriting.IsEmpty());

            var form = new FormQueue(1, false);
            // An empty form queue answers fcNone, the value StandIn.Run uses to stop draining.
            Assert.Equal(FormCommand.fcNone, form.GetHead());
        }

        [Fact]
        public void AnAnswerWithABadCrcOrFromAnotherSensorIsRefused()
        {
            var sensor = new TSensor_t();
            sensor.addr = 5;
            // A six-byte frame: a first byte, the address, the command, two data bytes, and a CRC8
            // over the first five with seed 0.
            byte* raw = stackalloc byte[6];
            raw[0] = 0x3E;
            raw[1] = 5;
            raw[2] = TSensor_t.CmdReadMeasure;
            raw[3] = 0x39;
            raw[4] = 0x01;
            raw[5] = Module1.CRC8_CalcBlock(raw, 5, 0);
            short value;
            Assert.Equal(0, sensor.Answer(raw, 6, TSensor_t.CmdReadMeasure, (byte*)&value, 2));
            // The data bytes 0x39 and 0x01 arrive low byte first, giving 0x139 (313).
            Assert.Equal(0x139, value);

            // Flipping one CRC bit makes Answer return 1 with the checksum status.
            raw[5] ^= 1;
            Assert.Equal(1, sensor.Answer(raw, 6, TSensor_t.CmdReadMeasure, (byte*)&value, 2));
            Assert.Equal("Ошибка контрольной суммы ответа", new string(sensor.state_cstr.c_str()));

            // A frame from address 6 with a matching CRC is still refused for a sensor at 5, and
            // so is a frame one byte short.
            raw[1] = 6;
            raw[5] = Module1.CRC8_CalcBlock(raw, 5, 0);
            Assert.Equal(1, sensor.Answer(raw, 6, TSensor_t.CmdReadMeasure, (byte*)&value, 2));
            Assert.Equal("Неверный ответ датчика", new string(sensor.state_cstr.c_str()));
            Assert.Equal(1, sensor.Answer(raw, 5, TSensor_t.CmdReadMeasure, (byte*)&value, 2));
        }

        [Fact]
        public void AReadThatGetsNothingReturnsWithinItsTimeout()
        {
            using (var standin = new StandIn())
            {
                var port = new COMPort(64, 64);
                Assert.Equal(0, port.Open(standin.Port, 19200, 0));
                byte* buf = stackalloc byte[4];
                var watch = Stopwatch.StartNew();
                // Nothing is sent, so the read returns 0 bytes after its 300 ms timeout; the 250
                // to 1000 ms range allows for timer slack.
                Assert.Equal(0u, port.Read(buf, 4, 300));
                Assert.InRange(watch.ElapsedMilliseconds, 250, 1000);
                port.Close();
            }
        }

        [Fact]
        public void ErasedPagesCoverTheRangeAndVerifyFailsOnOtherBytes()
        {
            using (var standin = new StandIn())
            {
                var sensor = new TSensor_t();
                var port = new COMPort(64, 64);
                sensor.port = &port;
                // Mode 2 is the even-parity setting the bootloader is reached with; StSync must
                // succeed before any loader call.
                Assert.Equal(0, port.Open(standin.Port, 19200, 2));
                Assert.True(Module1.StSync(&port));
                var settings = new ST_PortSettings();
                settings.port = &port;
                var loader = new ST_Loader();
                byte* image = stackalloc byte[6144];
                for (int i = 0; i < 6144; i++)
                    image[i] = 0;
                // The flash starts as 6144 zero bytes written from the base, so erased bytes stand
                // out as 0xFF.
                Assert.Equal(0, Module1.ST_Loader_Write(&loader, image, 6144, settings, 0x08000000));

                // 2500 bytes from offset 0x800 end at 0x11C4. The logged pages 2, 3 and 4 cover
                // 0x800 to 0x1400, three whole 1024-byte pages including the rest of the partly
                // covered last one.
                Assert.Equal(0, Module1.TSensor_ErasePages(&sensor, 0x08000800, 2500));
                Assert.True(standin.WaitLine("erase 2,3,4"));
                // Verify against the all-zero image must now fail with 2, and 2 must also be left
                // at byte 85 of the loader struct.
                Assert.Equal(2, Module1.ST_Loader_Verify(&loader, image, 6144, settings, 0x08000000));
                Assert.Equal(2, ((byte*)&loader)[85]);
                // Marking the same erased range 0xFF in the expected image makes verify pass.
                for (int i = 0x800; i < 0x1400; i++)
                    image[i] = 0xFF;
                Assert.Equal(0, Module1.ST_Loader_Verify(&loader, image, 6144, settings, 0x08000000));
                port.Close();
            }
        }
    }
}
