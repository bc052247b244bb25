/*
 * Tests the CommPort singleton by linking two pseudo-terminals with socat, opening CommPort on one
 * end and reading the other with a plain SerialPort, so each test compares the exact bytes
 * written. The constructor gives every test a fresh pair, temp directory and reset settings, and
 * Dispose tears them down. Parallel runs are turned off because CommPort.Instance and Settings are
 * shared statics.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace dvi전송.Tests
{
    /*
     * CommPort.Instance on one end of a socat pty pair, the controller on the other.
     */
    public class CommPortTests : IDisposable
    {
        readonly String dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly Process socat;
        readonly SerialPort controller;
        /// <summary>
        /// The same instance serves every test, so whatever one test opens is closed in Dispose
        /// before the next test runs.
        /// </summary>
        readonly CommPort port = CommPort.Instance;

        public CommPortTests()
        {
            Directory.CreateDirectory(dir);
            socat = Process.Start("socat", String.Format("pty,raw,echo=0,link={0}/com pty,raw,echo=0,link={0}/ctl", dir));
            // Waits up to 50 × 100 ms = 5 s for socat to create both links before anything opens
            // them.
            for (int i = 0; i < 50 && !(File.Exists(dir + "/com") && File.Exists(dir + "/ctl")); i++)
            {
                Thread.Sleep(100);
            }
            // Resets statics that other tests change, such as PortName pointing at a missing file
            // or a different line ending.
            Settings.Port.PortName = dir + "/com";
            Settings.Option.AppendToSend = Settings.Option.AppendType.AppendNothing;
            controller = new SerialPort(dir + "/ctl") { ReadTimeout = 2000 };
            controller.Open();
        }

        public void Dispose()
        {
            // CommPort is closed before its pty goes away; socat may already have exited because
            // one test kills it, hence the HasExited check before Kill.
            port.Close();
            controller.Close();
            if (!socat.HasExited) socat.Kill();
            socat.WaitForExit(5000);
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Reads exactly count bytes; each ReadByte waits up to the 2000 ms ReadTimeout and throws
        /// TimeoutException if nothing comes, so the test fails instead of hanging.
        /// </summary>
        byte[] Received(int count)
        {
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++)
            {
                bytes[i] = (byte)controller.ReadByte();
            }
            return bytes;
        }

        [Fact]
        public void OpensAndCloses()
        {
            port.Open();
            Assert.True(port.IsOpen);
            port.Close();
            Assert.False(port.IsOpen);
        }

        [Fact]
        public void MissingPortShowsMessageAndStaysClosed()
        {
            Settings.Port.PortName = dir + "/none";
            Assert.Equal("콘트롤러가 아닙니다", MessageShownBy(port.Open));
            Assert.False(port.IsOpen);
        }

        [Fact]
        public void ListsTheSerialPorts()
        {
            Assert.Equal(SerialPort.GetPortNames(), port.GetAvailablePorts());
        }

        [Theory]
        [InlineData(Settings.Option.AppendType.AppendNothing, "")]
        [InlineData(Settings.Option.AppendType.AppendCR, "\r")]
        [InlineData(Settings.Option.AppendType.AppendLF, "\n")]
        [InlineData(Settings.Option.AppendType.AppendCRLF, "\r\n")]
        public void SendsTextWithTheChosenLineEnding(Settings.Option.AppendType append, String ending)
        {
            // With AppendCRLF the expected text is "hi\r\n!\r\n", eight bytes, so the ending must
            // follow each Send, not only the last one.
            String expected = "hi" + ending + "!" + ending;
            Settings.Option.AppendToSend = append;
            port.Open();
            port.Send("hi");
            port.Send("!");
            Assert.Equal(expected, Encoding.ASCII.GetString(Received(expected.Length)));
        }

        [Fact]
        public void SendsTheSetUpFrames()
        {
            port.Open();
            port.SendBright(0x10, 0x20, 0x30);
            port.SendClock(4);
            port.SendPortQuntity(0x0203);
            port.SendPortReflash(5, 6, 7);
            port.SendGamma(8);
            // Each frame is ten bytes: A1 2A AB, a command byte C1 to C5, a count matching the
            // value bytes, the values with 16-bit ones high byte first (0x0203 gives 02 03, clock
            // 4 gives 00 04), then zero padding.
            Assert.Equal(new byte[] {
                0xA1, 0x2A, 0xAB, 0xC1, 0x03, 0x10, 0x20, 0x30, 0x00, 0x00,
                0xA1, 0x2A, 0xAB, 0xC2, 0x02, 0x00, 0x04, 0x00, 0x00, 0x00,
                0xA1, 0x2A, 0xAB, 0xC3, 0x02, 0x02, 0x03, 0x00, 0x00, 0x00,
                0xA1, 0x2A, 0xAB, 0xC4, 0x03, 0x05, 0x06, 0x07, 0x00, 0x00,
                0xA1, 0x2A, 0xAB, 0xC5, 0x01, 0x08, 0x00, 0x00, 0x00, 0x00 }, Received(50));
        }

        [Fact]
        public void ErasesTheChip()
        {
            port.Open();
            port.chipErase();
            Assert.Equal(new byte[] { 0xA1, 0x2A, 0xAB, 0xC6, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00 }, Received(10));
        }

        [Fact]
        public void SendsTheStartAddress()
        {
            port.Open();
            port.xy_start_addr(0x0102, 0x0304, 0x0506, 1);
            // Unlike the ten-byte frames this one is twelve: after C8 and 01 come three 16-bit
            // values high byte first, then the final 1 unchanged.
            Assert.Equal(new byte[] { 0xA1, 0x2A, 0xAB, 0xC8, 0x01, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x01 }, Received(12));
        }

        [Fact]
        public void ChecksThePort()
        {
            port.Open();
            port.comPortChk();
            Assert.Equal(new byte[] { 0xA1, 0x2A, 0xAB, 0xC9, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00 }, Received(10));
        }

        [Fact]
        public void FailedCheckClosesThePort()
        {
            port.Open();
            // The controller reads nothing here, so 4096-byte zero blocks are written until one
            // throws or 1000 have been sent; comPortChk is then expected to show its message and
            // close the port.
            for (int i = 0; i < 1000; i++)
            {
                try
                {
                    port.one_block_send(new byte[4096], 4096, 0);
                }
                catch (Exception)
                {
                    break;
                }
            }
            Assert.Equal("다른 COM port 입니다", MessageShownBy(port.comPortChk));
            Assert.False(port.IsOpen);
        }

        [Fact]
        public void WritesNothingWhileClosed()
        {
            port.Send("x");
            port.SendBright();
            port.SendClock();
            port.SendPortQuntity(1);
            port.SendPortReflash(1, 2, 3);
            port.SendGamma(1);
            // The first byte the controller sees after opening must be '!', so none of the calls
            // made while closed wrote anything.
            port.Open();
            port.Send("!");
            Assert.Equal((byte)'!', Received(1)[0]);
        }

        [Fact]
        public void SendsTheChosenBlock()
        {
            byte[] data = { 1, 2, 3, 4, 5, 6, 7, 8, 9 };
            port.Open();
            // Block 1 of size 3 starts at 1 × 3, giving 4, 5, 6; block 2 through one_CHA_send
            // gives 7, 8, 9.
            port.one_block_send(data, 3, 1);
            port.one_CHA_send(data, 3, 2);
            Assert.Equal(new byte[] { 4, 5, 6, 7, 8, 9 }, Received(6));
        }

        [Fact]
        public void HandsOnTwoBytesAsHex()
        {
            String received = null;
            ManualResetEvent arrived = new ManualResetEvent(false);
            port.DataReceived = hex => { received += hex; arrived.Set(); };
            port.Open();
            controller.Write(new byte[] { 0xAB, 0xCD }, 0, 2);
            Assert.True(arrived.WaitOne(5000));
            Assert.Equal("ABCD", received);

            // the second byte comes after the read timeout
            arrived.Reset();
            controller.Write(new byte[] { 0x12 }, 0, 1);
            Thread.Sleep(300);
            controller.Write(new byte[] { 0x34 }, 0, 1);
            // The check right after the first callback needs "1234" together, so the byte sent
            // before the pause must be held and reported with the one after it.
            Assert.True(arrived.WaitOne(5000));
            Assert.Equal("ABCD1234", received);

            // the controller goes away: nothing more is reported, and the port still closes
            controller.Close();
            socat.Kill();
            socat.WaitForExit(5000);
            // After socat is killed the test waits half a second and expects no further callback,
            // then Close must still succeed on the dead pty.
            Thread.Sleep(500);
            Assert.Equal("ABCD1234", received);
            port.Close();
            Assert.False(port.IsOpen);
        }

        [Fact]
        public void ReportsOpenAndClose()
        {
            String heard = "";
            port.StatusChanged = text => heard += text + ";";
            port.Open();
            port.Close();
            Assert.Equal(String.Format("{0}/com opened;{0}/com closed;", dir), heard);
        }

        // Closes the message box that action shows and returns its text (Mono's MessageBoxForm keeps it in msgbox_text)
        static String MessageShownBy(Action action)
        {
            String text = null;
            // A WinForms timer ticks on the UI thread's message loop, which the modal message box
            // keeps running while action is blocked inside it, so the tick can close the box.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                // Only the first open form is read and closed; if no box appears, text stays null.
                foreach (Form form in Application.OpenForms)
                {
                    text = (String)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                    form.Close();
                    break;
                }
            };
            timer.Start();
            action();
            timer.Dispose();
            return text;
        }
    }
}
