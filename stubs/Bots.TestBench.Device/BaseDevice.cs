// Stand-in for the maker's device library (Bots.TestBench.Device.Base): a device on one port.
using Bots.TestBench.Device.Base.Comm;
using System;
using System.Collections.ObjectModel;
using Xmas11.Tool;

namespace Bots.TestBench.Device.Base
{
    public class BaseDevice
    {
        public ObservableCollection<CommConfig> CommConfigs { get; set; }

        public CommConfig CommConfig { get; set; }

        public string DeviceLocation { get; set; }

        public bool IsOpen
        {
            get { return CommConfig != null && CommConfig.IsOpen; }
        }

        /// <summary>
        /// Opens the port; false when it can't be opened.
        /// </summary>
        public bool Open()
        {
            try
            {
                CommConfig.Open();
                return true;
            }
            catch (Exception ex)
            {
                LogClass.RuningLog(ex.Message);
                return false;
            }
        }

        public void Close()
        {
            CommConfig?.Close();
        }
    }
}
