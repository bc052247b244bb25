using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using dvi전송;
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
        readonly CommPort port = CommPort.Instance;

        public CommPortTests()
        {
            Directory.CreateDirectory(dir);
            socat = Process.Start("socat", String.Format("pty,raw,echo=0,link={0}/com pty,raw,echo=0,link={0}/ctl", dir));
            for (int i = 0; i < 50 && !File.Exists(dir + "/ctl"); i++)
            {
                Thread.Sleep(100);
            }
            Settings.Port.PortName = dir + "/com";
            Settings.Option.AppendToSend = Settings.Option.AppendType.AppendNothing;
            controller = new SerialPort(dir + "/ctl") { ReadTimeout = 2000 };
            controller.Open();
        }

        public void Dispose()
        {
            port.Close();
            port.StatusChanged = null;
            controller.Close();
            socat.Kill();
            socat.WaitForExit(5000);
            Directory.Delete(dir, true);
        }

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
    }
}
