// Stand-in for the maker's device library (Bots.TestBench.Device.Upgrade): upgrade settings,
// files and the upgrade state a device shows.
using Bots.TestBench.MVVM.Windows.Mvvm;
using Bots.TestBench.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace Bots.TestBench.Device.Upgrade
{
    public enum UpgradeResult
    {
        None,
        Success,
        Fail,
        Stop,
        File_Lost
    }

    public class UpgradeSetting : ICloneable
    {
        public string Name { get; set; }

        public List<UpgradeFile> UpgradeFiles { get; set; } = new List<UpgradeFile>();

        /// <summary>
        /// The file the setting was loaded from and is saved to.
        /// </summary>
        [XmlIgnore]
        public string SettingPath { get; private set; }

        public static T Load<T>(string path) where T : UpgradeSetting
        {
            T setting = XmlSerializeUtil.XmlDeserializeFromFile<T>(path, Encoding.UTF8);
            setting.SettingPath = path;
            return setting;
        }

        public void Save()
        {
            XmlSerializeUtil.XmlSerializeToFile(this, SettingPath, Encoding.UTF8);
        }

        /// <summary>
        /// A copy of the real type keeping every value, with its own upgrade files.
        /// </summary>
        public object Clone()
        {
            UpgradeSetting copy = (UpgradeSetting)MemberwiseClone();
            copy.UpgradeFiles = UpgradeFiles.Select(f => new UpgradeFile { Name = f.Name, IsMain = f.IsMain, FilePath = f.FilePath }).ToList();
            return copy;
        }
    }

    public class UpgradeFile : SimpleViewModel
    {
        string _Name;
        /// <summary>
        /// The file's name in the setting's folder, or a full path.
        /// </summary>
        public string Name
        {
            get { return _Name; }
            set { SetPropertyValue(ref _Name, value, () => Name); }
        }

        public bool IsMain { get; set; }

        string _FilePath;
        /// <summary>
        /// The full path, once resolved.
        /// </summary>
        [XmlIgnore]
        public string FilePath
        {
            get { return _FilePath; }
            set { SetPropertyValue(ref _FilePath, value, () => FilePath); }
        }
    }

    [Serializable]
    public class MainInfo
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }

    public class UpgradeInfo : SimpleViewModel
    {
        string _CurrentVersion = string.Empty;
        public string CurrentVersion
        {
            get { return _CurrentVersion; }
            set { SetPropertyValue(ref _CurrentVersion, value, () => CurrentVersion); }
        }

        string _UpdateVersion = string.Empty;
        public string UpdateVersion
        {
            get { return _UpdateVersion; }
            set { SetPropertyValue(ref _UpdateVersion, value, () => UpdateVersion); }
        }

        int _Progress;
        public int Progress
        {
            get { return _Progress; }
            set { SetPropertyValue(ref _Progress, value, () => Progress); }
        }

        bool _IsProgress;
        public bool IsProgress
        {
            get { return _IsProgress; }
            set { SetPropertyValue(ref _IsProgress, value, () => IsProgress); }
        }

        bool _ProgressIsIndeterminate;
        public bool ProgressIsIndeterminate
        {
            get { return _ProgressIsIndeterminate; }
            set { SetPropertyValue(ref _ProgressIsIndeterminate, value, () => ProgressIsIndeterminate); }
        }

        string _ProgressBarValueStr = string.Empty;
        public string ProgressBarValueStr
        {
            get { return _ProgressBarValueStr; }
            set { SetPropertyValue(ref _ProgressBarValueStr, value, () => ProgressBarValueStr); }
        }

        UpgradeResult _UpgradeResult;
        public UpgradeResult UpgradeResult
        {
            get { return _UpgradeResult; }
            set { SetPropertyValue(ref _UpgradeResult, value, () => UpgradeResult); }
        }

        bool _CanUpgrade;
        public bool CanUpgrade
        {
            get { return _CanUpgrade; }
            set { SetPropertyValue(ref _CanUpgrade, value, () => CanUpgrade); }
        }

        List<MainInfo> _MainInfoList = new List<MainInfo>();
        /// <summary>
        /// Replaced whole, never changed in place, since worker threads set it.
        /// </summary>
        public List<MainInfo> MainInfoList
        {
            get { return _MainInfoList; }
            set { SetPropertyValue(ref _MainInfoList, value, () => MainInfoList); }
        }

        /// <summary>
        /// Takes the edited list as the one to write.
        /// </summary>
        public void AddMainInfos(List<MainInfo> mainInfos)
        {
            MainInfoList = mainInfos;
        }
    }
}
