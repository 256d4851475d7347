// Stand-in for the maker's device library (Bots.TestBench.Device.Base.Comm): the communication
// configs stored in the settings files, talking the line protocol of a module on a serial port.
using System;
using System.IO;
using System.IO.Ports;
using System.Xml.Serialization;

namespace Bots.TestBench.Device.Base.Comm
{
    [XmlInclude(typeof(SerialPortConfig))]
    [XmlInclude(typeof(USBConfig))]
    public abstract class CommConfig
    {
        /// <summary>
        /// The port name: two configs for one port give one key.
        /// </summary>
        public abstract string ToCommConfigKey();

        /// <summary>
        /// Whether this config of a module setting accepts a scanned port.
        /// </summary>
        public abstract bool IsMatch(CommConfig scanned);

        public abstract bool IsOpen { get; }

        public abstract void Open();

        public abstract void Close();

        /// <summary>
        /// Sends one request line and returns the reply line; a reply of "ERR text" throws.
        /// </summary>
        public abstract string Request(string line);

        /// <summary>
        /// The module's answer to VER, or empty when nothing answers.
        /// </summary>
        public string GetScanResult()
        {
            try
            {
                Open();
                return Request("VER");
            }
            catch (Exception)
            {
                return string.Empty;
            }
            finally
            {
                Close();
            }
        }
    }

    public class SerialPortConfig : CommConfig
    {
        private SerialPort _port;

        public string SPName { get; set; }

        public int BaudRate { get; set; }

        public override bool IsOpen
        {
            get { return _port != null && _port.IsOpen; }
        }

        public override string ToCommConfigKey()
        {
            return SPName;
        }

        /// <summary>
        /// Same kind (a USBConfig counts as a serial port), same baud rate, and the same port
        /// where this config names one.
        /// </summary>
        public override bool IsMatch(CommConfig scanned)
        {
            SerialPortConfig port = scanned as SerialPortConfig;
            return GetType().IsInstanceOfType(scanned) && port.BaudRate == BaudRate && (string.IsNullOrEmpty(SPName) || SPName == port.SPName);
        }

        public override void Open()
        {
            lock (this)
            {
                if (!IsOpen)
                {
                    _port = new SerialPort(SPName, BaudRate) { ReadTimeout = 2000, WriteTimeout = 2000, NewLine = "\n" };
                    _port.Open();
                }
            }
        }

        public override void Close()
        {
            lock (this)
            {
                _port?.Close();
                _port = null;
            }
        }

        public override string Request(string line)
        {
            lock (this)
            {
                _port.DiscardInBuffer();
                _port.WriteLine(line);
                string reply = _port.ReadLine().Trim();
                if (reply.StartsWith("ERR"))
                {
                    throw new IOException(SPName + ": " + reply);
                }
                return reply;
            }
        }
    }

    public class USBConfig : SerialPortConfig
    {
        public string Vid { get; set; }

        public string Pid { get; set; }
    }
}
