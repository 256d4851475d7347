using Bots.TestBench.Device.Base.Comm;
using Bots.TestBench.Device.Upgrade;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Xmas11.Tool;

namespace Bots.Terminal.App.Models
{
    /// <summary>
    /// A module's setting, loaded from FirmwareProgram/UpgradeSetting*.xml: the device class the
    /// scan creates, the ports it may be found on and its upgrade files.
    /// </summary>
    public class ModuleUpgradeSetting : UpgradeSetting
    {
        private bool _remoteServiceEnable;

        public int Priority { get; set; }

        public bool IsLocal { get; set; }

        public string DeviceAssembly { get; set; }

        public string DeviceName { get; set; }

        public List<CommConfig> CommConfigs { get; set; } = new List<CommConfig>();

        /// <summary>
        /// The folder, such as a network share, the upgrade files come from when not local.
        /// </summary>
        public string RemotePath { get; set; }

        [XmlIgnore]
        public string ModuleImage { get; set; }

        public void GetModuleImage()
        {
            string image = Path.Combine(Path.GetDirectoryName(SettingPath), Name + ".png");
            ModuleImage = File.Exists(image) ? image : null;
        }

        public void SetRemoteServiceEnable(bool enable)
        {
            _remoteServiceEnable = enable;
        }

        /// <summary>
        /// Resolves each upgrade file in the setting's folder, copying it from RemotePath first
        /// when the remote service is enabled.
        /// </summary>
        public void InitUpgradeFile()
        {
            string dir = Path.GetDirectoryName(SettingPath);
            foreach (UpgradeFile file in UpgradeFiles)
            {
                file.FilePath = Path.Combine(dir, file.Name);
                if (_remoteServiceEnable)
                {
                    try
                    {
                        File.Copy(Path.Combine(RemotePath, file.Name), file.FilePath, true);
                    }
                    catch (Exception ex)
                    {
                        LogClass.RuningLog(Name + ": " + ex.Message);
                    }
                }
            }
        }
    }
}
