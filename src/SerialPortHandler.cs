using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace RunWatch
{
    /// <summary>
    /// The serial link of one watch or Care device. Every byte read goes to the data receiver set
    /// at that moment, from a reading thread of its own (Mono never raises DataReceived); a port
    /// that fails while it is read goes to the error receiver.
    /// </summary>
    public class SerialPortHandler
    {
        public delegate void DataReceiver(byte[] data, bool error);
        public delegate void ErrorReceiver();

        public SafeSerialPort serialPort;
        private volatile DataReceiver _dataReceiver;
        private ErrorReceiver _errorReceiver;
        private string _portName;
        private int _baudRate = 9600;

        public SerialPortHandler(DataReceiver dataReceiver, ErrorReceiver errorReceiver)
        {
            _dataReceiver = dataReceiver;
            _errorReceiver = errorReceiver;
        }

        /// <summary>
        /// The ports a USB device can be on. The callers pass over COM1 and COM2, the machine's
        /// own serial ports; under Linux those are /dev/ttyS*, left out here.
        /// </summary>
        public List<string> getPorts()
        {
            return SerialPort.GetPortNames().Where(name => !name.StartsWith("/dev/ttyS")).Distinct().ToList();
        }

        public bool Connected
        {
            get
            {
                return serialPort != null && serialPort.IsOpen;
            }
        }

        /// <summary>
        /// Kept for the next connect, and applied at once to an open port.
        /// </summary>
        public int BaudRate
        {
            get
            {
                return _baudRate;
            }
            set
            {
                _baudRate = value;
                if (Connected)
                {
                    serialPort.BaudRate = value;
                }
            }
        }

        public void setDataReceiver(DataReceiver dataReceiver)
        {
            _dataReceiver = dataReceiver;
        }

        public bool connect(string name)
        {
            _portName = name;
            return connect();
        }

        /// <summary>
        /// Opens the port last named, closing whatever was open; false when it does not open.
        /// </summary>
        public bool connect()
        {
            close();
            SafeSerialPort port = new SafeSerialPort();
            port.PortName = _portName;
            port.BaudRate = _baudRate;
            port.Open();
            if (!port.IsOpen)
            {
                return false;
            }
            serialPort = port;
            Thread reader = new Thread(() => read(port));
            reader.IsBackground = true;
            reader.Start();
            return true;
        }

        public void close()
        {
            SafeSerialPort port = serialPort;
            serialPort = null;
            if (port != null)
            {
                port.Dispose();
            }
        }

        /// <summary>
        /// Writes count bytes of data from offset, trying retry more times when a write fails.
        /// Returns 1 when written and -1 when the port is closed or gone.
        /// </summary>
        public int writeData(byte[] data, int offset, int count, int retry = 0)
        {
            for (int i = 0; i <= retry; i++)
            {
                try
                {
                    serialPort.Write(data, offset, count);
                    return 1;
                }
                catch (Exception)
                {
                }
            }
            return -1;
        }

        private void read(SafeSerialPort port)
        {
            byte[] buffer = new byte[65536];
            while (port == serialPort)
            {
                int count;
                try
                {
                    // Under Mono a thread waiting inside Read keeps Environment.Exit (the close
                    // buttons) from ending the process, so it only reads what has come.
                    if (port.BytesToRead == 0)
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                    count = port.Read(buffer, 0, Math.Min(buffer.Length, port.BytesToRead));
                }
                catch (Exception)
                {
                    if (port == serialPort)
                    {
                        _errorReceiver();
                    }
                    return;
                }
                byte[] data = new byte[count];
                Buffer.BlockCopy(buffer, 0, data, 0, count);
                _dataReceiver(data, false);
            }
        }
    }
}
