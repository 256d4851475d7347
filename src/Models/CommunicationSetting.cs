using Bots.TestBench.Device.Base.Comm;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace Bots.Terminal.App.Models
{
    public enum CommunicationType
    {
        SerialPort,
        USB
    }

    /// <summary>
    /// Where the scan looks: Settings/CommunicationSettings.xml holds a list of these.
    /// </summary>
    [Serializable]
    public class CommunicationSetting
    {
        public int Priority { get; set; }

        public CommunicationType CommType { get; set; }

        public int BaudRate { get; set; }

        /// <summary>
        /// Port names separated by commas; none means every serial port of the machine.
        /// </summary>
        public string PortNames { get; set; }

        public string Vid { get; set; }

        public string Pid { get; set; }

        /// <summary>
        /// One SerialPortConfig, or USBConfig for USB, per port.
        /// </summary>
        public List<CommConfig> ToCommConfigs()
        {
            string[] ports = string.IsNullOrWhiteSpace(PortNames) ? SerialPort.GetPortNames() : PortNames.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return ports.Select(p => CommType == CommunicationType.USB ? new USBConfig { SPName = p, BaudRate = BaudRate, Vid = Vid, Pid = Pid } : new SerialPortConfig { SPName = p, BaudRate = BaudRate }).ToList<CommConfig>();
        }
    }
}
