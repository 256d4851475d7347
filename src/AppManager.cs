/*
 * Keeps the application-wide upgrade state: module firmware settings, communication settings, the
 * list of detected upgradable devices and the open detail windows for them. Init loads the
 * settings from XML next to the executable. StartScanModule runs ScanModule on a background task,
 * which turns communication settings into unique comm configs, drops stale devices, probes the
 * remaining configs and adds an UpgradeModule for each device that matches a module setting.
 * StartUpgrade queues a device upgrade behind a shared semaphore. DicUpgradeModules and the
 * UpgradeModules collection are kept in step by the Add/Remove/Clear helpers, which take a lock on
 * the dictionary.
 */
using Bots.Terminal.App.Helper;
using Bots.Terminal.App.Models;
using Bots.Terminal.App.ViweModel;
using Bots.TestBench.Device.Base;
using Bots.TestBench.Device.Base.Comm;
using Bots.TestBench.Device.Upgrade;
using Bots.TestBench.MVVM.Core.Extensions;
using Bots.TestBench.MVVM.Windows.Interfaces;
using Bots.TestBench.MVVM.Windows.Mvvm;
using Bots.TestBench.Util;
using Bots.TestBench.Util.IO;
using Bots.TestBench.Util.USBInstall;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Xmas11.Tool;

namespace Bots.Terminal.App
{
    /// <summary>
    /// Singleton view model; the private constructor means every caller shares the one instance
    /// returned by Instance.
    /// </summary>
    public class AppManager : SimpleViewModel
    {
        private static readonly object instanceLock = new object();
        /// <summary>
        /// Volatile so the unlocked null check in Instance sees a fully published object.
        /// </summary>
        private static volatile AppManager instance;
        private AppManager()
        {
        }

        /// <summary>
        /// Double-checked locking: the outer check avoids taking the lock once created, and the
        /// inner check stops two threads that both saw null from each constructing an instance.
        /// </summary>
        public static AppManager Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (instanceLock)
                    {
                        if (instance == null)
                        {
                            instance = new AppManager();
                        }
                    }
                }
                return instance;
            }
        }


        /// <summary>
        /// Directory of the executing assembly; the settings file and the FirmwareProgram folder
        /// are both resolved from here, not from the working directory.
        /// </summary>
        private static string RootPath
        {
            get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
        }

        private static string CommunicationSettingsPath
        {
            get { return Path.Combine(RootPath, @"Settings/CommunicationSettings.xml"); }
        }


        ObservableCollection<ModuleUpgradeSetting> _ModuleUpgradeSettings = new ObservableCollection<ModuleUpgradeSetting>();
        public ObservableCollection<ModuleUpgradeSetting> ModuleUpgradeSettings
        {
            get { return _ModuleUpgradeSettings; }
            set { SetPropertyValue(ref _ModuleUpgradeSettings, value, () => ModuleUpgradeSettings); }
        }

        ObservableCollection<CommunicationSetting> _CommunicationSettings = new ObservableCollection<CommunicationSetting>();
        public ObservableCollection<CommunicationSetting> CommunicationSettings
        {
            get { return _CommunicationSettings; }
            set { SetPropertyValue(ref _CommunicationSettings, value, () => CommunicationSettings); }
        }

        /// <summary>
        /// Detail view models keyed by comm config key, so at most one details window exists per
        /// physical connection.
        /// </summary>
        Dictionary<string, ModuleUpgradeDetailsViewModel> DicUpgradeDetailsViewModel = new Dictionary<string, ModuleUpgradeDetailsViewModel>();

        /// <summary>
        /// Mirrors UpgradeModules by comm config key; only changed together with the collection
        /// inside the helpers that lock on this dictionary.
        /// </summary>
        Dictionary<string, UpgradeModule> DicUpgradeModules = new Dictionary<string, UpgradeModule>();

        ObservableCollection<UpgradeModule> _UpgradeModules = new ObservableCollection<UpgradeModule>();
        public ObservableCollection<UpgradeModule> UpgradeModules
        {
            get { return _UpgradeModules; }
            set { SetPropertyValue(ref _UpgradeModules, value, () => UpgradeModules); }
        }

        /// <summary>
        /// Read from application resources when the singleton is constructed, so
        /// Application.Current must exist before Instance is first used.
        /// </summary>
        string _Mgs = Application.Current.FindResource("StatusMessage_OK").ToString();
        public string Mgs
        {
            get { return _Mgs; }
            set { SetPropertyValue(ref _Mgs, value, () => Mgs); }
        }

        bool _IsModuleScaning = false;
        public bool IsModuleScaning
        {
            get { return _IsModuleScaning; }
            set { SetPropertyValue(ref _IsModuleScaning, value, () => IsModuleScaning); }
        }

        /// <summary>
        /// Last scan task; StartScanModule only starts a new one when this is null or has run to
        /// completion.
        /// </summary>
        Task task_scanModule;

        bool _RequestModuleScanStop = false;
        public bool RequestModuleScanStop
        {
            get { return _RequestModuleScanStop; }
            set { SetPropertyValue(ref _RequestModuleScanStop, value, () => RequestModuleScanStop); }
        }

        int _ModuleScanCount = 0;
        public int ModuleScanCount
        {
            get { return _ModuleScanCount; }
            set { SetPropertyValue(ref _ModuleScanCount, value, () => ModuleScanCount); }
        }

        int _ModuleScanIndex = 0;
        public int ModuleScanIndex
        {
            get { return _ModuleScanIndex; }
            set { SetPropertyValue(ref _ModuleScanIndex, value, () => ModuleScanIndex); }
        }

        bool _AllIsSelect = false;
        public bool AllIsSelect
        {
            get { return _AllIsSelect; }
            set
            {
                // Pushes the new value to every module only when SetPropertyValue reports a
                // change, so setting the same value twice does not reselect modules.
                if (SetPropertyValue(ref _AllIsSelect, value, () => AllIsSelect))
                {
                    UpgradeModules.ForEach((UpgradeModule module) =>
                    {
                        module.ISelected = value;
                    });

                }
            }
        }
        /// <summary>
        /// Loads every UpgradeSetting*.xml in FirmwareProgram, sorts by Priority and then renumbers
        /// Priority to the sorted position. Example: files with priorities 5, 2, 9 end up ordered
        /// 2, 5, 9 and renumbered 0, 1, 2.
        /// </summary>
        private void LoadUpdateModuleSettings()
        {
            string dirPath = Path.Combine(RootPath, "FirmwareProgram");
            List<string> paths = FileHelper.GetFiles(dirPath, "UpgradeSetting*.xml");
            List<ModuleUpgradeSetting> moduleSettings = new List<ModuleUpgradeSetting>();
            if (paths != null && paths.Count > 0)
            {
                foreach (var path in paths)
                {
                    moduleSettings.Add(UpgradeSetting.Load<ModuleUpgradeSetting>(path));
                }
            }
            if (moduleSettings.Count > 0)
            {
                // OrderBy is stable, so settings with equal Priority keep the order FileHelper
                // returned their files in.
                moduleSettings = moduleSettings.OrderBy(o => o.Priority).ToList();
                moduleSettings.ForEach((s) =>
                {
                    s.GetModuleImage();
                    s.Priority = moduleSettings.IndexOf(s);
                    // Remote service is enabled exactly when the setting is not local.
                    s.SetRemoteServiceEnable(!s.IsLocal);
                    s.InitUpgradeFile();
                    ModuleUpgradeSettings.Add(s);
                });
            }
        }

        private void LoadCommunicationSettings()
        {
            // Replaces the whole collection through the setter so bindings see the new instance;
            // Priority is then set to each entry's position in the file.
            CommunicationSettings = XmlSerializeUtil.XmlDeserializeFromFile<ObservableCollection<CommunicationSetting>>(CommunicationSettingsPath, Encoding.Unicode);
            CommunicationSettings.ForEach((CommunicationSetting c) =>
            {
                c.Priority = CommunicationSettings.IndexOf(c);
            });
        }

        /// <summary>
        /// Reentrancy flag for ScanModule: 1 while a scan runs, 0 otherwise.
        /// </summary>
        int scanRunning = 0;
        private void ScanModule()
        {
            // Exchange returns the previous value, so a second caller arriving while a scan runs
            // sees 1 and leaves without touching state.
            if (Interlocked.Exchange(ref scanRunning, 1) == 1)
            {
                return;
            }
            Instance.Mgs = Application.Current.FindResource("StatusMessage_Scanning").ToString();

            // Count and index are held at 1 of 1 outside the counting phases, so progress shows as
            // full before counting starts and again after the finally block.
            ModuleScanCount = 1;
            ModuleScanIndex = 1;
            try
            {
                // First phase: one step per communication setting while they are expanded into
                // comm configs.
                ModuleScanCount = CommunicationSettings.Count();
                ModuleScanIndex = 0;
                Dictionary<string, CommConfig> dicCommConfigs = new Dictionary<string, CommConfig>();
                CommunicationSettings.ForEach((CommunicationSetting comm) =>
                {
                    ModuleScanIndex++;
                    List<CommConfig> cs = comm.ToCommConfigs();
                    if (cs != null && cs.Count > 0)
                    {
                        cs.ForEach((CommConfig c) =>
                        {
                            // Deduplicates by config key, keeping the first config seen. Two
                            // settings that both produce key K contribute only the first one's
                            // config.
                            if (!dicCommConfigs.ContainsKey(c.ToCommConfigKey()))
                            {
                                dicCommConfigs.Add(c.ToCommConfigKey(), c);
                            }
                        });
                    }
                });

                IEnumerable<CommConfig> commConfigs = dicCommConfigs.Values.ToList();
                // Every module not currently upgrading is closed and removed, so idle devices are
                // always re-detected from scratch; modules mid-upgrade are kept.
                List<UpgradeModule> waitClearModules = UpgradeModules.AsParallel().Where((UpgradeModule m) => !m.UpgradeDevice.IsUpgrading).ToList();
                if (waitClearModules == null)
                {
                    waitClearModules = new List<UpgradeModule>();
                }
                else if (waitClearModules.Count > 0)
                {
                    waitClearModules.ForEach((UpgradeModule m) =>
                    {
                        m.UpgradeDevice.Close();
                        this.RemoveUpgradeModules(m);
                    });
                    waitClearModules.Clear();
                }


                // Second pass over the remaining modules: any whose key no longer appears among
                // the current configs is closed and removed as well. Adds are locked because
                // ForAll runs the lambda on several threads.
                List<string> commConfigKeys = commConfigs.AsParallel().Select((CommConfig comm) => comm.ToCommConfigKey()).ToList();
                DicUpgradeModules.AsParallel().ForAll((m) =>
                {
                    if (!commConfigKeys.Contains(m.Key))
                    {
                        lock (waitClearModules)
                        {
                            waitClearModules.Add(m.Value);
                        }
                    }
                });

                if (waitClearModules.Count > 0)
                {
                    waitClearModules.ForEach((UpgradeModule m) =>
                    {
                        m.UpgradeDevice.Close();
                        this.RemoveUpgradeModules(m);
                    });
                    waitClearModules.Clear();
                }

                if (RequestModuleScanStop)
                {
                    return;
                }
                // Only configs without a surviving module are probed, so a connection that is
                // still upgrading is not opened again.
                commConfigs = commConfigs.AsParallel().Where((CommConfig comm) => !DicUpgradeModules.ContainsKey(comm.ToCommConfigKey())).ToList();
                if (!(commConfigs.Count() > 0))
                {
                    return;
                }
                if (RequestModuleScanStop)
                {
                    return;
                }
                // Second progress phase: one step per config being probed.
                ModuleScanCount = commConfigs.Count();
                ModuleScanIndex = 0;
                // IsUsed marks a config that already produced a module so no second module setting
                // can claim it.
                List<CommConfigScan> pendingCommConfigs = commConfigs.Select((CommConfig c) => new CommConfigScan() { CommConfig = c, IsUsed = false, UsedSemaphore = new Semaphore(1, 1) }).ToList();
                // A return inside this lambda only skips the current config; the loop still visits
                // the rest, each returning early once a stop is requested.
                pendingCommConfigs.ForEach((CommConfigScan o) =>
                {
                    ModuleScanIndex++;
                    // For USB configs, the driver state for the Vid/Pid is checked first; when the
                    // check returns false, setup runs and the scan thread then waits a further 10
                    // seconds, with Mgs updated before and after.
                    if (o.CommConfig is USBConfig)
                    {
                        var checkStateTask = USBInstallHelper.CheckStateAsync((o.CommConfig as USBConfig).Vid, (o.CommConfig as USBConfig).Pid);
                        Task.WaitAll(checkStateTask);
                        if (!checkStateTask.Result)
                        {
                            Instance.Mgs = Application.Current.FindResource("StatusMessage_DeviceStart").ToString();
                            Task.WaitAll(USBInstallHelper.SetupAsync());
                            Thread.Sleep(10000);
                            Instance.Mgs = Application.Current.FindResource("StatusMessage_DeviceFinish").ToString();

                        }
                        else
                        {
                            LogClass.WriteLog("驱动设备已有，无需安装----");
                        }

                    }
                    // Checked after the USB step, so a stop request still lets a driver setup
                    // already begun finish.
                    if (RequestModuleScanStop || o.IsUsed)
                    {
                        return;
                    }
                    string result = string.Empty;
                    try
                    {
                        // Reads the device's identification through this config and maps it to a
                        // module name, which is then compared with each module setting's Name.
                        result = o.CommConfig.GetScanResult();

                        string moduleName = DeviceVerTypeToModule.Parse(result);
                        ModuleUpgradeSettings.ForEach((ModuleUpgradeSetting module) =>
                        {
                            // As above, return only skips this module setting; the ForEach keeps
                            // iterating.
                            if (this.RequestModuleScanStop)
                            {
                                return;
                            }
                            if (moduleName != module.Name)
                            {
                                return;
                            }
                            // A device is only created while UpgradeModules is empty, so once one
                            // module has been added, later configs in this scan add none.
                            if (this.UpgradeModules.Count > 0)
                            {
                                return;
                            }
                            // The device type is found by its simple name in the setting's
                            // assembly; the first type with that name is used.
                            Assembly assembly = Assembly.Load(module.DeviceAssembly);
                            Type type = assembly.GetTypes().Where((t) => t.Name == module.DeviceName).FirstOrDefault();
                            // Requires an unused config and at least one of the setting's comm
                            // configs that matches it.
                            if (type != null && !o.IsUsed && module.CommConfigs.Any((c) => c.IsMatch(o.CommConfig)))
                            {
                                BaseDevice device = Activator.CreateInstance(type) as BaseDevice;
                                if (device != null)
                                {
                                    // The device is bound to exactly this one probed config.
                                    device.CommConfigs = new ObservableCollection<CommConfig>() { o.CommConfig };
                                    device.CommConfig = device.CommConfigs.FirstOrDefault();
                                    if (device.CommConfig is SerialPortConfig)
                                    {
                                        // For serial ports the location is the key of the first
                                        // USB entry whose value equals the port name; the
                                        // null-conditional makes it null when GatherUsbInformation
                                        // returns null.
                                        device.DeviceLocation = USBHelper.GatherUsbInformation()?.Where(key => key.Value == (device.CommConfig as SerialPortConfig).SPName).FirstOrDefault().Key;
                                    }
                                    if (device.Open())
                                    {
                                        // Only UpgradeDevice subclasses can be kept; any other
                                        // BaseDevice is closed again.
                                        UpgradeDevice upgradeDevice = device as UpgradeDevice;
                                        if (upgradeDevice != null)
                                        {
                                            // Gets a fresh UpgradeInfo and its own clone of the
                                            // setting, so edits made for one device do not change
                                            // the shared module setting.
                                            upgradeDevice.SetUpgradeInfo(new UpgradeInfo());
                                            upgradeDevice.SetUpgradeSetting(module.Clone() as UpgradeSetting);
                                            upgradeDevice.LoadUpgradeFile();
                                            // The device is kept only when both the version check
                                            // and the upgradable check pass; otherwise it is
                                            // closed and the config stays unused.
                                            if (upgradeDevice.IsVersionMatching() && upgradeDevice.IsUpgradable())
                                            {
                                                o.IsUsed = true;
                                                UpgradeModule upgradeModule = new UpgradeModule();
                                                upgradeModule.UpgradeDevice = upgradeDevice;
                                                upgradeModule.ISelected = true;
                                                this.AddUpgradeModules(upgradeModule);
                                                upgradeDevice.GetUpgradeInfo();
                                                upgradeDevice.RefreshUpdateVersion();
                                                // The kept module holds a closed device; the version
                                                // data is read before closing.
                                                upgradeDevice.Close();
                                            }
                                            else
                                            {
                                                device.Close();
                                            }
                                        }
                                        else
                                        {
                                            device.Close();
                                        }
                                    }
                                    else
                                    {
                                        device.Close();
                                    }
                                }
                            }
                        });
                    }
                    catch (Exception ue)
                    {
                        // A failure probing one config is logged and the loop moves on to the next
                        // config.
                        LogClass.RuningLog(ue.Message);
                    }

                });
            }
            catch (Exception ex)
            {
                LogClass.RuningLog(ex.Message);
            }
            finally
            {
                // Runs on every exit, including the early returns above, so the reentrancy flag is
                // always cleared and progress reset.
                Interlocked.Exchange(ref scanRunning, 0);
                ModuleScanCount = 1;
                ModuleScanIndex = 1;
                Instance.Mgs = Application.Current.FindResource("StatusMessage_Scanned").ToString();
            }

        }
        /// <summary>
        /// Per-config scan state used by ScanModule; IsUsed is set once a module is created from
        /// the config.
        /// </summary>
        public class CommConfigScan
        {

            public CommConfig CommConfig { get; set; }


            public bool IsUsed { get; set; }


            public Semaphore UsedSemaphore { get; set; }
        }

        /// <summary>
        /// Closes the module's details window, then drops the module from both collections, all
        /// under the dictionary lock through DispatcherHelper.CheckInvoke. Does nothing if the key
        /// is not registered.
        /// </summary>
        private void RemoveUpgradeModules(UpgradeModule module)
        {
            DispatcherHelper.CheckInvoke(() =>
            {
                lock (DicUpgradeModules)
                {
                    if (DicUpgradeModules.ContainsKey(module.UpgradeDevice.CommConfig.ToCommConfigKey()))
                    {
                        this.CloseUpgradeDetailsWin(module.UpgradeDevice.CommConfig.ToCommConfigKey());
                        // Removes the instance stored under the key, which may differ from the
                        // module object passed in.
                        UpgradeModules.Remove(DicUpgradeModules[module.UpgradeDevice.CommConfig.ToCommConfigKey()]);
                        DicUpgradeModules.Remove(module.UpgradeDevice.CommConfig.ToCommConfigKey());
                    }
                }
            });
        }

        private void ClearUpgradeModules()
        {
            DispatcherHelper.CheckInvoke(() =>
            {
                lock (DicUpgradeModules)
                {
                    DicUpgradeModules.Clear();
                    UpgradeModules.Clear();
                }
            });
        }

        /// <summary>
        /// Adds or replaces the module for its config key; a replaced module is removed from the
        /// collection and the new one appended. Index is the position after appending, e.g. with
        /// two modules present a new one gets Index 2.
        /// </summary>
        private void AddUpgradeModules(UpgradeModule module)
        {
            DispatcherHelper.CheckInvoke(() =>
            {
                lock (DicUpgradeModules)
                {
                    if (DicUpgradeModules.ContainsKey(module.UpgradeDevice.CommConfig.ToCommConfigKey()))
                    {
                        UpgradeModules.Remove(DicUpgradeModules[module.UpgradeDevice.CommConfig.ToCommConfigKey()]);
                        DicUpgradeModules[module.UpgradeDevice.CommConfig.ToCommConfigKey()] = module;
                        UpgradeModules.Add(module);
                        module.Index = UpgradeModules.IndexOf(module);
                    }
                    else
                    {
                        DicUpgradeModules.Add(module.UpgradeDevice.CommConfig.ToCommConfigKey(), module);
                        UpgradeModules.Add(module);
                        module.Index = UpgradeModules.IndexOf(module);
                    }
                }
            });
        }

        public void Init()
        {
            LoadUpdateModuleSettings();
            LoadCommunicationSettings();
        }

        /// <summary>
        /// Blocking: when at least one upgrading module has one of the two named settings, every
        /// upgrading module is told to stop and the call then polls once a second until none
        /// reports IsUpgrading. Returns true on both paths.
        /// </summary>
        public bool StopUpgrading()
        {
            List<UpgradeModule> upgradingList = UpgradeModules.Where((UpgradeModule m) => m.UpgradeDevice.IsUpgrading).ToList();
            var modulesToStopCount = upgradingList.Where(o => o.UpgradeDevice.UpgradeSetting.Name == "ConST320EX" || o.UpgradeDevice.UpgradeSetting.Name == "ConST221_2").Count();

            if (modulesToStopCount <= 0)
            {
                return true;
            }
            else
            {
                #region 停止之前的
                if (upgradingList != null && upgradingList.Count > 0)
                {
                    upgradingList.ForEach((UpgradeModule m) =>
                    {
                        if (m.UpgradeDevice.IsUpgrading)
                        {
                            m.UpgradeDevice.StopUpgrade();
                        }
                    });
                    // One-second pause after issuing stops before the first re-check.
                    Task.Delay(1000).Wait();
                }

                upgradingList = UpgradeModules.Where((UpgradeModule m) => m.UpgradeDevice.IsUpgrading).ToList();
                while (upgradingList != null && upgradingList.Count > 0)
                {
                    Task.Delay(1000).Wait();
                    upgradingList = UpgradeModules.Where((UpgradeModule m) => m.UpgradeDevice.IsUpgrading).ToList();
                }
                #endregion

                return true;
            }

        }

        /// <summary>
        /// Closes every listed module's device; the modules stay in the collections.
        /// </summary>
        public void Close()
        {
            this.UpgradeModules.ForEach((UpgradeModule m) =>
            {
                m.UpgradeDevice.Close();
            });
        }

        /// <summary>
        /// Each setting writes itself back through its own Save.
        /// </summary>
        public void SaveUpdateModuleSettings()
        {
            this.ModuleUpgradeSettings.ForEach((ModuleUpgradeSetting m) =>
            {
                m.Save();
            });
        }

        public void SaveCommunicationSettings()
        {
            XmlSerializeUtil.XmlSerializeToFile(this.CommunicationSettings, CommunicationSettingsPath, Encoding.Unicode);
        }

        /// <summary>
        /// The body resets RequestModuleScanStop both before and after ScanModule, so a stale stop
        /// request neither cancels the next scan nor outlives this one.
        /// </summary>
        public void StartScanModule()
        {
            if (task_scanModule == null || task_scanModule.Status == TaskStatus.RanToCompletion)
            {
                task_scanModule = Task.Run(() =>
                {
                    IsModuleScaning = true;
                    if (RequestModuleScanStop)
                    {
                        RequestModuleScanStop = false;
                    }
                    ScanModule();
                    if (RequestModuleScanStop)
                    {
                        RequestModuleScanStop = false;
                    }
                    IsModuleScaning = false;
                });
            }
        }

        /// <summary>
        /// Only sets the flag; ScanModule notices it at its next check, so a scan stops partway
        /// rather than at once.
        /// </summary>
        public void StopScanModule()
        {
            Task.Run(() =>
            {
                RequestModuleScanStop = true;
            });
        }

        /// <summary>
        /// One details view model per comm config key. If one is already registered, its window is
        /// restored and brought forward and false is returned so the caller does not open a second
        /// window.
        /// </summary>
        public bool RegisterUpgradeDetailsViewModel(ModuleUpgradeDetailsViewModel vm)
        {
            string key = vm.UpgradeModule.UpgradeDevice.CommConfig.ToCommConfigKey();
            if (DicUpgradeDetailsViewModel.ContainsKey(key))
            {
                if (DicUpgradeDetailsViewModel[key].BindingWin != null)
                {
                    DicUpgradeDetailsViewModel[key].BindingWin.Focus();
                    DicUpgradeDetailsViewModel[key].BindingWin.Activate();
                    DicUpgradeDetailsViewModel[key].BindingWin.Show();
                    DicUpgradeDetailsViewModel[key].BindingWin.WindowState = WindowState.Normal;
                }
                return false;
            }
            else
            {
                DicUpgradeDetailsViewModel.Add(key, vm);
                return true;
            }
        }

        /// <summary>
        /// Unregisters the view model for this module's key; returns false when nothing was
        /// registered.
        /// </summary>
        public bool CancellationUpgradeDetailsViewModel(ModuleUpgradeDetailsViewModel vm)
        {
            string key = vm.UpgradeModule.UpgradeDevice.CommConfig.ToCommConfigKey();
            if (DicUpgradeDetailsViewModel.ContainsKey(key))
            {
                DicUpgradeDetailsViewModel.Remove(key);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Closes the registered window but leaves the dictionary entry; returns true whenever the
        /// key is registered, even with no window bound.
        /// </summary>
        public bool CloseUpgradeDetailsWin(string key)
        {
            if (DicUpgradeDetailsViewModel.ContainsKey(key))
            {
                if (DicUpgradeDetailsViewModel[key].BindingWin != null)
                {
                    DicUpgradeDetailsViewModel[key].BindingWin.Close();
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Marks the device as upgrading and queues the work on the thread pool; a call while the
        /// device is already upgrading does nothing. The returned UpgradeInfo is a new, separate
        /// object; progress is reported through the device's own UpgradeInfo.
        /// </summary>
        public UpgradeInfo StartUpgrade(IUIVisualizer uiVisualizer, UpgradeModule upgradeModule)
        {
            UpgradeInfo upgradeInfo = new UpgradeInfo();
            if (!upgradeModule.UpgradeDevice.IsUpgrading)
            {
                // Set before queuing so a second click while waiting for the semaphore is ignored
                // and the UI shows an indeterminate bar at once.
                upgradeModule.UpgradeDevice.IsUpgrading = true;
                upgradeModule.UpgradeDevice.UpgradeInfo.IsProgress = true;
                upgradeModule.UpgradeDevice.UpgradeInfo.ProgressIsIndeterminate = true;
                Task.Run(() =>
                {
                    // At most 15 upgrades pass at once; each branch below releases the semaphore
                    // exactly once.
                    upgradeSemaphore.WaitOne();
                    // A stop requested while the task was queued cancels it here, resetting flags
                    // before any upgrade work is done.
                    if (upgradeModule.UpgradeDevice.RequestStopUpgrade)
                    {
                        upgradeModule.UpgradeDevice.RequestStopUpgrade = false;
                        upgradeModule.UpgradeDevice.IsUpgrading = false;
                        upgradeModule.UpgradeDevice.UpgradeInfo.IsProgress = false;
                        upgradeModule.UpgradeDevice.UpgradeInfo.ProgressIsIndeterminate = false;
                        upgradeSemaphore.Release();
                    }
                    else
                    {

                        // Values above 2 open the configuration dialog, 1 and 2 mark the file as
                        // lost, and anything else upgrades directly.
                        int result = upgradeModule.UpgradeDevice.UpgradeFileCheck();
                        if (result > 2)
                        {
                            // The dialog runs through DispatcherHelper.CheckBeginInvoke, so this
                            // worker returns while still holding the semaphore; the dialog outcome
                            // releases it.
                            DispatcherHelper.CheckBeginInvoke(() =>
                            {
                                ModuleUpgradeConfigViewModel data = new ModuleUpgradeConfigViewModel();
                                data.UpgradConfig = upgradeModule.UpgradeDevice.UpgradeSetting.Clone() as UpgradeSetting;
                                bool? dialogResult = uiVisualizer.ShowDialog("Bots.Terminal_ModuleUpgradeConfig", data);

                                if (dialogResult == true)
                                {
                                    // Accepting replaces the device's setting with the edited
                                    // clone; cancelling leaves the original setting untouched.
                                    upgradeModule.UpgradeDevice.UpgradeSetting = data.UpgradConfig;
                                    upgradeModule.UpgradeDevice.UpgradeInfo.ProgressBarValueStr = Application.Current.FindResource("LoadingPackage").ToString();

                                    upgradeModule.UpgradeDevice.RefreshUpdateVersion();
                                    if (!upgradeModule.UpgradeDevice.IsMatchVersion)
                                    {
                                        upgradeModule.UpgradeDevice.UpgradeInfo.ProgressBarValueStr = Application.Current.FindResource("LookDeviceSceen").ToString();

                                    }
                                    else
                                    {
                                        upgradeModule.UpgradeDevice.UpgradeInfo.ProgressBarValueStr = string.Empty;

                                    }
                                    // Upgrade runs off the dialog callback, and its slot is
                                    // released only after Upgrade returns.
                                    Task.Run(() =>
                                    {
                                        upgradeModule.UpgradeDevice.Upgrade();
                                        upgradeSemaphore.Release();
                                    });
                                }
                                else
                                {
                                    upgradeModule.UpgradeDevice.UpgradeInfo.ProgressIsIndeterminate = false;
                                    upgradeModule.UpgradeDevice.UpgradeInfo.IsProgress = false;
                                    if (upgradeModule.UpgradeDevice.RequestStopUpgrade)
                                    {
                                        upgradeModule.UpgradeDevice.RequestStopUpgrade = false;
                                    }
                                    upgradeModule.UpgradeDevice.IsUpgrading = false;
                                    upgradeSemaphore.Release();
                                }

                            });
                        }
                        else if (result > 0)
                        {
                            upgradeModule.UpgradeDevice.UpgradeInfo.ProgressIsIndeterminate = false;
                            upgradeModule.UpgradeDevice.UpgradeInfo.IsProgress = false;
                            if (upgradeModule.UpgradeDevice.RequestStopUpgrade)
                            {
                                upgradeModule.UpgradeDevice.RequestStopUpgrade = false;
                            }
                            // File_Lost is recorded and the upgrade is abandoned without calling
                            // Upgrade.
                            upgradeModule.UpgradeDevice.UpgradeInfo.UpgradeResult = UpgradeResult.File_Lost;
                            upgradeModule.UpgradeDevice.IsUpgrading = false;
                            upgradeSemaphore.Release();
                        }
                        else
                        {
                            Task.Run(() =>
                            {
                                upgradeModule.UpgradeDevice.Upgrade();
                                upgradeSemaphore.Release();
                            });
                        }
                    }
                }
                );
            }
            return upgradeInfo;
        }

        /// <summary>
        /// Shared by every StartUpgrade call; initial and maximum count 15.
        /// </summary>
        Semaphore upgradeSemaphore = new Semaphore(15, 15);

        /// <summary>
        /// Issues the device's StopUpgrade on the thread pool so the caller is not blocked.
        /// </summary>
        public void StopUpgrade(UpgradeModule upgradeModule)
        {
            Task.Run(() =>
            {
                upgradeModule.UpgradeDevice.StopUpgrade();
            });
        }
    }
}
