/*
 * Runs each public CommPort command once against the serial port named by the first argument, with
 * CRLF appended to text. Status text and received hex are printed to the console, and the port is
 * closed after a one-second pause.
 */
using System;
using System.Threading;
using dvi전송;

namespace Example
{
    /*
     * Plays the calling program's part: Example.exe PORT
     */
    static class Program
    {
        static void Main(string[] args)
        {
            // Settings are static and are set before Open; a missing argument throws
            // IndexOutOfRangeException here.
            Settings.Port.PortName = args[0];
            Settings.Option.AppendToSend = Settings.Option.AppendType.AppendCRLF;
            CommPort port = CommPort.Instance;
            port.StatusChanged = text => Console.WriteLine("status: " + text);
            port.DataReceived = hex => Console.WriteLine("received: " + hex);

            port.Open();
            port.Send("hello");
            port.SendBright(0x10, 0x20, 0x30);
            port.SendClock();
            port.SendPortQuntity(300);
            port.SendPortReflash(0x01, 0x02, 0x03);
            port.SendGamma(0x22);
            port.chipErase();
            port.xy_start_addr(0, 128, 64, 1);
            port.comPortChk();
            port.one_block_send(new byte[] { 1, 2, 3, 4, 5, 6 }, 3, 1);
            CommPort.Beep(440, 200);
            Thread.Sleep(1000);
            port.Close();
        }
    }
}
