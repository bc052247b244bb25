/*
 * Wraps one shared serial port: it opens the port from the `Settings.Port` values, runs a
 * background thread that reads incoming bytes in pairs, and writes command frames and raw data
 * blocks to the device. `Open` closes any earlier session, applies the settings, opens the port
 * and then starts the read thread. `Close` stops the thread before closing the port. Received
 * pairs come out as four-digit hex strings through `DataReceived`, and open and close events come
 * out through `StatusChanged`. Most send methods silently do nothing while the port is closed.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace dvi전송
{
    /*
     * Singleton class
     */
    public sealed class CommPort
    {
        private SerialPort _serialPort;
        private Thread _readThread;
        /// <summary>
        /// Volatile so the read thread sees a stop request made on another thread without caching
        /// the old value.
        /// </summary>
        private volatile bool _keepReading;
        /// <summary>
        /// Holds 1 while the first byte of a pair has been read but the second has not. A timeout
        /// between the two bytes then keeps the first byte instead of losing it.
        /// </summary>
        private int receive_cnt_num;

        private static readonly CommPort instance = new CommPort();
        public delegate void EventHandler(String param);
        public EventHandler StatusChanged;
        public EventHandler DataReceived;

        [DllImport("KERNEL32.DLL")]
        public static extern void Beep(int freq, int dur);

        /// <summary>
        /// An empty static constructor makes the runtime build `instance` when the type is first
        /// used, not earlier.
        /// </summary>
        static CommPort(){}
        private CommPort()
        {
            _serialPort = new SerialPort();
            _readThread = null;
            _keepReading = false;
        }

        public static CommPort Instance
        {
            get { return instance; }
        }




        /// <summary>
        /// Does nothing if reading is already running, so `Open` never starts a second reader.
        /// </summary>
        private void StartReading()
        {
            if (!_keepReading)
            {
                _keepReading = true;
                _readThread = new Thread(ReadPort);
                _readThread.Start();
            }
        }

        /// <summary>
        /// `Join` waits for `ReadPort` to leave its loop, which happens within about one 50 ms read
        /// timeout. If the loop already stopped itself after an error, the flag is false, so this
        /// step is skipped and a later `StartReading` creates a new thread.
        /// </summary>
        private void StopReading()
        {
            if (_keepReading)
            {
                _keepReading = false;
                _readThread.Join();//block until exits
                _readThread = null;
            }
        }

        /// <summary>
        /// Monitor port data in background thread
        /// </summary>
        private void ReadPort()
        {
            // Only the first two bytes are used. Bytes after those stay zero, so the hex string is
            // cut back to four characters below.
            byte[] readBuffer = new byte[_serialPort.ReadBufferSize + 1];
            receive_cnt_num = 0;
            while (_keepReading)
            {
                if (_serialPort.IsOpen)
                {
                    try
                    {
                        if (receive_cnt_num == 0)
                        {
                            // With `ReadTimeout` at 50 ms, `ReadByte` throws `TimeoutException`
                            // when no data comes. That exception is ignored, and the loop polls
                            // again.
                            readBuffer[0] = Convert.ToByte(_serialPort.ReadByte());
                            receive_cnt_num = 1;
                        }
                        readBuffer[1] = Convert.ToByte(_serialPort.ReadByte());
                        receive_cnt_num = 0;

                        // For example, the bytes 0x1F then 0xA0 turn into "1F-A0-00-…". Removing
                        // the dashes and keeping four characters gives "1FA0".
                        String dataAsHex = BitConverter.ToString(readBuffer).Replace("-", "");
                        dataAsHex = dataAsHex.Remove(4);

                        // Runs on the read thread, not the UI thread, so handlers that touch form
                        // controls must marshal back to the UI.
                        DataReceived(dataAsHex);
                    }
                    catch (TimeoutException) { }
                    catch (OverflowException) { _keepReading = false; }//ReadByte gave -1: the port is gone
                    catch (System.IO.IOException) { _keepReading = false; }
                    catch (InvalidOperationException) { _keepReading = false; }
                }
                else
                {
                    // While the port is closed, the loop sleeps for 50 ms between checks instead
                    // of spinning.
                    TimeSpan waitTime = new TimeSpan(0, 0, 0, 0, 50);
                    Thread.Sleep(waitTime);
                }
            }
        }

        public void Open()
        {
            // Port settings such as `PortName` can't be changed on an open port, so any earlier
            // session is shut down first.
            Close();

            try
            {
                _serialPort.PortName = Settings.Port.PortName;
                _serialPort.BaudRate = Settings.Port.BaudRate;
                _serialPort.Parity = Settings.Port.Parity;
                _serialPort.DataBits = Settings.Port.DataBits;
                _serialPort.StopBits = Settings.Port.StopBits;
                _serialPort.Handshake = Settings.Port.Handshake;

                _serialPort.ReadTimeout = 50;
                _serialPort.WriteTimeout = 50;

                _serialPort.Open();
                StartReading();
                // Raised only after the port opened and reading started. Any exception skips this
                // step and shows a message box instead.
                StatusChanged?.Invoke(string.Format("{0} opened", _serialPort.PortName));

            }
            catch (System.IO.IOException)
            {
                MessageBox.Show("콘트롤러가 아닙니다");
            }
            catch (UnauthorizedAccessException)
            {
                MessageBox.Show(string.Format("{0} already in use", Settings.Port.PortName));

            }
            catch (Exception e)
            {
                MessageBox.Show(string.Format("{0}", e));
            }
        }

        public void Close()
        {
            // Read before closing, so the "closed" status is raised only if a port was actually
            // open.
            bool wasOpen = IsOpen;
            StopReading();
            _serialPort.Close();
            if (wasOpen)
            {
                StatusChanged?.Invoke(string.Format("{0} closed", _serialPort.PortName));
            }
        }

        public bool IsOpen
        {
            get { return _serialPort.IsOpen; }
        }

        /// <summary>
        /// Return all available ports
        /// </summary>
        public String[] GetAvailablePorts()
        {
            return SerialPort.GetPortNames();
        }

        /// <summary>
        /// Writes characters to port. 
        /// Appends the line ending chosen by Settings.Option.AppendToSend if the port is opened.
        /// </summary>
        /// <param name="data">ASCII charater string</param>
        public void Send(String data)
        {
            if (IsOpen)
            {
                // For the default append type the suffix stays empty, and the data is written
                // unchanged.
                String suffix = "";
                switch (Settings.Option.AppendToSend)
                {
                    case Settings.Option.AppendType.AppendCR:
                        suffix = "\r";
                        break;
                    case Settings.Option.AppendType.AppendLF:
                        suffix = "\n";
                        break;
                    case Settings.Option.AppendType.AppendCRLF:
                        suffix = "\r\n";
                        break;
                    default:
                        break;
                }
                // The string is encoded with the port's `Encoding` setting.
                _serialPort.Write(data + suffix);
            }
        }




        public void SendBright(byte Red = 0xff, byte Green = 0xff, byte Blue = 0xff)
        {
            if (IsOpen)
            {
                // Command frames are 10 bytes: the fixed header A1 2A AB, a command byte (C1
                // here), one more fixed byte, then the payload, padded with zeros.
                byte[] toSend = { 0xA1, 0x2a, 0xab, 0xc1, 0x03, Red, Green, Blue, 0x00, 0x00 };
                _serialPort.Write(toSend, 0, toSend.Length);
            }
        }

        public void SendClock(byte clk = 3)
        {
            if (IsOpen)
            {
                byte[] toSend = { 0xA1, 0x2a, 0xab, 0xc2, 0x02, 0x00, clk, 0x00, 0x00, 0x00 };
                _serialPort.Write(toSend, 0, toSend.Length);
            }
        }

        /// <summary>
        /// Sends `nop` as two big-endian bytes, for example 300 becomes 0x01, 0x2C. A value below 0
        /// or above 65535 makes `Convert.ToByte` throw `OverflowException`.
        /// </summary>
        public void SendPortQuntity(int nop)
        {
            if (IsOpen)
            {
                byte nop_msb = Convert.ToByte(nop >> 8);
                byte nop_lsb = Convert.ToByte(nop & 0xff);
                byte[] toSend = { 0xA1, 0x2a, 0xab, 0xc3, 0x02, nop_msb, nop_lsb, 0x00, 0x00, 0x00 };
                _serialPort.Write(toSend, 0, toSend.Length);
            }
        }

        /// <summary>
        /// The three bytes go into the frame in the order given, right after command C4.
        /// </summary>
        public void SendPortReflash(byte Msb, byte Mid, byte Lsb)
        {
            if (IsOpen)
            {
                byte[] toSend = { 0xA1, 0x2a, 0xab, 0xc4, 0x03, Msb, Mid, Lsb, 0x00, 0x00 };
                _serialPort.Write(toSend, 0, toSend.Length);
            }
        }

        public void SendGamma(byte gamma)
        {
            if (IsOpen)
            {
                byte[] toSend = { 0xA1, 0x2a, 0xab, 0xc5, 0x01, gamma, 0x00, 0x00, 0x00, 0x00 };
                _serialPort.Write(toSend, 0, toSend.Length);
            }
        }

        /// <summary>
        /// Same frame layout with command C6 and an all-zero payload.
        /// </summary>
        public void chipErase()
        {
            if (IsOpen)
            {
                byte[] toSend = { 0xA1, 0x2a, 0xab, 0xc6, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00 };
                _serialPort.Write(toSend, 0, toSend.Length);
            }
        }

        /// <summary>
        /// Each position is split big-endian like `SendPortQuntity`, and the low byte of `led_dir`
        /// comes last. This frame is 12 bytes, not 10. A position above 65535 or below 0 throws
        /// before anything is written.
        /// </summary>
        public void xy_start_addr(int Xpos, int Xpos2, int Ypos, int led_dir)
        {
            if (IsOpen)
            {
                byte pos_msb = Convert.ToByte(Xpos >> 8);
                byte pos_lsb = Convert.ToByte(Xpos & 0xff);

                byte pos2_msb = Convert.ToByte(Xpos2 >> 8);
                byte pos2_lsb = Convert.ToByte(Xpos2 & 0xff);

                byte ypos_msb = Convert.ToByte(Ypos >> 8);
                byte ypos_lsb = Convert.ToByte(Ypos & 0xff);

                byte ypos_dir = Convert.ToByte(led_dir & 0xff);

                byte[] toSend = { 0xA1, 0x2a, 0xab, 0xc8, 0x01, pos_msb, pos_lsb, pos2_msb, pos2_lsb, ypos_msb, ypos_lsb, ypos_dir };

                try
                {
                    _serialPort.Write(toSend, 0, toSend.Length);
                }
                catch (Exception)
                {
                    // A failed write closes the port, which stops the read thread, and then shows
                    // a message.
                    Close();
                    MessageBox.Show("콘트롤러가 아닙니다.");
                }
            }
        }

        public void comPortChk()
        {
            if (IsOpen)
            {
                // Command C9 with a zero payload. A write failure closes the port the same way as
                // in `xy_start_addr`.
                byte[] toSend = { 0xA1, 0x2a, 0xab, 0xc9, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00 };
                try
                {
                    _serialPort.Write(toSend, 0, toSend.Length);
                }
                catch (Exception)
                {
                    Close();
                    MessageBox.Show("다른 COM port 입니다");
                }
            }
        }

        /// <summary>
        /// Sends block `blockNum` of `data`, where blocks are `dataQuantity` bytes long. For
        /// example, `dataQuantity` 64 and `blockNum` 2 send bytes 128 to 191. `data` must hold at
        /// least `dataQuantity * (blockNum + 1)` bytes, or the copy throws
        /// `IndexOutOfRangeException`.
        /// </summary>
        public void one_block_send(byte[] data, int dataQuantity, int blockNum)
        {
            if (IsOpen)
            {
                byte[] toSend = new byte[dataQuantity];

                for (int i = 0; i < dataQuantity; i++)
                {
                    toSend[i] = data[dataQuantity * blockNum + i];
                }
                _serialPort.Write(toSend, 0, toSend.Length);
            }
        }





        /// <summary>
        /// Copies and writes exactly the same slice as `one_block_send`.
        /// </summary>
        public void one_CHA_send(byte[] data, int dataQuantity, int blockNum)
        {
            if (IsOpen)
            {
                byte[] toSend = new byte[dataQuantity];

                for (int i = 0; i < dataQuantity; i++)
                {
                    toSend[i] = data[dataQuantity * blockNum + i];
                }
                _serialPort.Write(toSend, 0, toSend.Length);
            }
        }

    }
}
