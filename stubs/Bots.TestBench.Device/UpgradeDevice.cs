// Stand-in for the maker's device library (Bots.TestBench.Device.Upgrade.UpgradeDevice): a
// module that answers the line protocol (VER, INFO, INIT, UPG/DAT/END) on its port.
using Bots.TestBench.Device.Base;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xmas11.Tool;

namespace Bots.TestBench.Device.Upgrade
{
    public class UpgradeDevice : BaseDevice
    {
        private const int BlockSize = 256;
        private readonly object _portLock = new object();
        private string _deviceModule = string.Empty;
        private string _packageModule = string.Empty;
        private string _packageVersion = string.Empty;

        public UpgradeInfo UpgradeInfo { get; private set; } = new UpgradeInfo();

        public UpgradeSetting UpgradeSetting { get; set; }

        public bool IsUpgrading { get; set; }

        public bool RequestStopUpgrade { get; set; }

        /// <summary>
        /// The package is for this device's module.
        /// </summary>
        public bool IsMatchVersion { get; private set; }

        public void SetUpgradeInfo(UpgradeInfo upgradeInfo)
        {
            UpgradeInfo = upgradeInfo;
        }

        public void SetUpgradeSetting(UpgradeSetting upgradeSetting)
        {
            UpgradeSetting = upgradeSetting;
        }

        /// <summary>
        /// Reads the package's module and version from the main file's name, "module_Vversion.ext".
        /// </summary>
        public void LoadUpgradeFile()
        {
            UpgradeFile main = UpgradeSetting?.UpgradeFiles.FirstOrDefault(f => f.IsMain);
            string name = main == null ? string.Empty : Path.GetFileNameWithoutExtension(main.Name);
            int mark = name.LastIndexOf("_V");
            _packageModule = mark > 0 ? name.Substring(0, mark) : string.Empty;
            _packageVersion = mark > 0 ? name.Substring(mark + 2) : string.Empty;
        }

        public void RefreshUpdateVersion()
        {
            LoadUpgradeFile();
            UpgradeInfo.UpdateVersion = _packageVersion;
            IsMatchVersion = _packageModule.Length > 0 && _packageModule == _deviceModule;
        }

        public void RefreshCurrentVersion()
        {
            string[] ver = (TryRequest("VER") ?? string.Empty).Split(',');
            _deviceModule = ver.Length == 2 ? ver[0] : string.Empty;
            UpgradeInfo.CurrentVersion = ver.Length == 2 ? ver[1] : string.Empty;
        }

        /// <summary>
        /// Asks VER: the device's module is the setting's.
        /// </summary>
        public bool IsVersionMatching()
        {
            RefreshCurrentVersion();
            return _deviceModule == UpgradeSetting?.Name;
        }

        /// <summary>
        /// The device answered VER with a version.
        /// </summary>
        public bool IsUpgradable()
        {
            return UpgradeInfo.CurrentVersion.Length > 0;
        }

        public void GetUpgradeInfo()
        {
            RefreshCurrentVersion();
            RefreshMainInformation();
            UpgradeInfo.CanUpgrade = IsUpgradable() && _packageModule == _deviceModule;
        }

        public void RefreshMainInformation()
        {
            string reply = TryRequest("INFO");
            if (reply != null)
            {
                UpgradeInfo.MainInfoList = reply.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Split(new[] { '=' }, 2))
                    .Select(p => new MainInfo { Name = p[0], Value = p.Length > 1 ? p[1] : string.Empty })
                    .ToList();
            }
        }

        public void InitializationMainInformation()
        {
            TryRequest("INIT " + string.Join(";", UpgradeInfo.MainInfoList.Select(i => i.Name + "=" + i.Value)));
        }

        /// <summary>
        /// 0 every file there, 1 main file missing, 2 another file missing, 3 no file set.
        /// </summary>
        public int UpgradeFileCheck()
        {
            List<UpgradeFile> files = UpgradeSetting?.UpgradeFiles;
            if (files == null || !files.Any(f => f.IsMain) || files.Any(f => string.IsNullOrEmpty(f.Name)))
            {
                return 3;
            }
            if (!File.Exists(files.First(f => f.IsMain).FilePath))
            {
                return 1;
            }
            return files.All(f => File.Exists(f.FilePath)) ? 0 : 2;
        }

        /// <summary>
        /// Sends each file in blocks; stops between blocks when RequestStopUpgrade is set.
        /// </summary>
        public void Upgrade()
        {
            UpgradeInfo.ProgressIsIndeterminate = false;
            UpgradeInfo.UpgradeResult = UpgradeResult.None;
            try
            {
                if (!IsMatchVersion)
                {
                    throw new InvalidOperationException("the package is not for module " + _deviceModule);
                }
                List<byte[]> contents = UpgradeSetting.UpgradeFiles.Select(f => File.ReadAllBytes(f.FilePath)).ToList();
                List<int> blocks = contents.Select(c => (c.Length + BlockSize - 1) / BlockSize).ToList();
                int total = Math.Max(1, blocks.Sum());
                int sent = 0;
                lock (_portLock)
                {
                    CommConfig.Open();
                    for (int i = 0; i < contents.Count; i++)
                    {
                        CommConfig.Request("UPG " + Path.GetFileName(UpgradeSetting.UpgradeFiles[i].FilePath) + " " + _packageVersion + " " + blocks[i]);
                        for (int b = 0; b < blocks[i]; b++)
                        {
                            if (RequestStopUpgrade)
                            {
                                UpgradeInfo.UpgradeResult = UpgradeResult.Stop;
                                return;
                            }
                            CommConfig.Request("DAT " + Convert.ToBase64String(contents[i], b * BlockSize, Math.Min(BlockSize, contents[i].Length - b * BlockSize)));
                            UpgradeInfo.Progress = ++sent * 100 / total;
                            UpgradeInfo.ProgressBarValueStr = UpgradeInfo.Progress + "%";
                        }
                        CommConfig.Request("END");
                    }
                }
                UpgradeInfo.UpgradeResult = UpgradeResult.Success;
            }
            catch (Exception ex)
            {
                LogClass.RuningLog("Upgrade " + CommConfig.ToCommConfigKey() + ": " + ex.Message);
                UpgradeInfo.UpgradeResult = UpgradeResult.Fail;
            }
            finally
            {
                RefreshCurrentVersion();
                IsUpgrading = false;
                UpgradeInfo.IsProgress = false;
                RequestStopUpgrade = false;
                Close();
            }
        }

        /// <summary>
        /// Asks a running upgrade to stop; a device not upgrading keeps no request.
        /// </summary>
        public void StopUpgrade()
        {
            if (IsUpgrading)
            {
                RequestStopUpgrade = true;
            }
        }

        /// <summary>
        /// One request-reply; a closed port is opened for the call and closed after. Null when it fails.
        /// </summary>
        private string TryRequest(string line)
        {
            lock (_portLock)
            {
                bool wasOpen = IsOpen;
                try
                {
                    if (!wasOpen)
                    {
                        CommConfig.Open();
                    }
                    return CommConfig.Request(line);
                }
                catch (Exception ex)
                {
                    LogClass.RuningLog(CommConfig.ToCommConfigKey() + " " + line.Split(' ')[0] + ": " + ex.Message);
                    return null;
                }
                finally
                {
                    if (!wasOpen)
                    {
                        CommConfig.Close();
                    }
                }
            }
        }
    }
}
