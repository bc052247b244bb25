/*
 * Holds process-wide static serial settings and the line-ending choice that CommPort reads. The
 * tests set PortName and AppendToSend before each Open, and Send appends the chosen ending to
 * every string.
 */
using System;
using System.IO.Ports;

namespace dvi전송
{
    /*
     * Static settings read by CommPort; defaults are SerialPort's own
     */
    public static class Settings
    {
        public static class Port
        {
            public static String PortName = "COM1";
            public static int BaudRate = 9600;
            public static Parity Parity = Parity.None;
            public static int DataBits = 8;
            public static StopBits StopBits = StopBits.One;
            public static Handshake Handshake = Handshake.None;
        }

        public static class Option
        {
            /// <summary>
            /// Per the tests, AppendCR adds "\r", AppendLF "\n", AppendCRLF "\r\n", and
            /// AppendNothing adds no bytes.
            /// </summary>
            public enum AppendType
            {
                AppendNothing,
                AppendCR,
                AppendLF,
                AppendCRLF
            }

            public static AppendType AppendToSend = AppendType.AppendNothing;
        }
    }
}
