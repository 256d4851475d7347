/*
 * The view model for the main window: it turns user commands into calls on the shared
 * AppManager.Instance, whose UpgradeModules collection every loop here reads directly. Scanning,
 * selecting, upgrading and refreshing modules delegate to AppManager or to each module's
 * UpgradeDevice, with slow device calls usually moved onto Task.Run. Dialogs go through the
 * imported _uiVisualizer, so composition must fill it before any such command runs. Switching
 * language and closing both stop all upgrades under a progress dialog first. Closing is two-pass:
 * the IsClosed flag separates the cancelled first Closing event from the real one.
 */
using Bots.Terminal.App.Helper;
using Bots.Terminal.App.Models;
using Bots.Terminal.App.ViweModel;
using Bots.TestBench.Device.Base;
using Bots.TestBench.Device.Upgrade;
using Bots.TestBench.Metro.Controls;
using Bots.TestBench.Metro.Controls.Dialogs;
using Bots.TestBench.MVVM.Core.Extensions;
using Bots.TestBench.MVVM.Windows.Interfaces;
using Bots.TestBench.MVVM.Windows.Mvvm;
using Bots.TestBench.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Xmas11.Tool;

namespace Bots.Terminal.App
{
    /// <summary>
    /// Exported under the string key given here, so that key and not the class name is what a
    /// lookup must use.
    /// </summary>
    [ExportViewModel("MainWindowViewModel")]
    public class MainWindowViewModel : ViewModel
    {
        /// <summary>
        /// Backing field for IsLoading. It is set on the UI thread while settings are applied to
        /// devices and cleared from background tasks once they finish.
        /// </summary>
        private bool _IsLoading;

        /// <summary>
        /// Filled by composition through the Import attribute. It stays null until then, and every
        /// dialog-opening command dereferences it.
        /// </summary>
        [Import]
        private IUIVisualizer _uiVisualizer = null;

        /// <summary>
        /// Guard for the two-pass close in OnClosing. While false, a Closing event is cancelled and
        /// the user is asked. It becomes true just before the window is closed again, so that
        /// second pass runs AppManager.Instance.Close.
        /// </summary>
        private bool IsClosed = false;

        /// <summary>
        /// The two culture flags are always set as a pair in this class, one true and one false.
        /// </summary>
        private bool _IsChinese = false;

        private bool _IsEnglish = false;

        public MainWindowViewModel()
        {
            // Each command calls one private handler. The generic commands below receive the
            // module from the binding's command parameter.
            LoadedCommand = new DelegateCommand(Loaded);
            StartScanCommand = new DelegateCommand(StartScan);
			StopScanCommand = new DelegateCommand(StopScan);
			ModuleCommand = new DelegateCommand(ModuleSetting);
			CommunicationCommand = new DelegateCommand(CommunicationSetting);
			SetChineseCommand = new DelegateCommand(SetChinese);
			SetEnglishCommand = new DelegateCommand(SetEnglish);
			HelpCommand = new DelegateCommand(Help);
			AboutCommand = new DelegateCommand(About);
			ALLSelectCommand = new DelegateCommand(AllSelect);
			SelectAllSelectCommand = new DelegateCommand(SelectAllSelect);
			UnselectAllSelectCommand = new DelegateCommand(UnselectAllSelect);
			EffectiveSelectCommand = new DelegateCommand(EffectiveSelect);
			InvertSelectCommand = new DelegateCommand(InvertSelect);
			BatchUpgradeSettingCommand = new DelegateCommand(OpenBatchUpgradeSetting);
			BatchDeviceUpgradeCommand = new DelegateCommand(BatchDeviceUpgrade);
			BatchDeviceStopUpgradeCommand = new DelegateCommand(BatchDeviceStopUpgrade);
			// The handlers behind these UpgradeModule commands use the parameter without a null
			// check, so the binding must pass a module.
			ShowModuleUpgradeDetailsCommand = new DelegateCommand<UpgradeModule>(ShowModuleUpgradeDetails);
            DeviceConnectCommand = new DelegateCommand<UpgradeModule>(DeviceConnect);
            DeviceDisconnectCommand = new DelegateCommand<UpgradeModule>(DeviceDisconnect);
            MainInformationInitializationCommand = new DelegateCommand<UpgradeModule>(MainInformationInitialization);
            MainInformationRefreshCommand = new DelegateCommand<UpgradeModule>(MainInformationRefresh);
            RefreshMessageCommand = new DelegateCommand<UpgradeModule>(RefreshMessage);
			UpdateVersionRefreshCommand = new DelegateCommand<UpgradeModule>(UpdateVersionRefresh);
            UpgradeSettingCommand = new DelegateCommand<UpgradeModule>(OpenUpgradeSetting);
            DeviceUpgradeCommand = new DelegateCommand<UpgradeModule>(DeviceUpgrade);
            DeviceStopUpgradeCommand = new DelegateCommand<UpgradeModule>(DeviceStopUpgrade);
            CloseCommand = new DelegateCommand(Close);
			// Typed with CancelEventArgs so OnClosing can cancel the window's closing.
			ClosingCommand = new DelegateCommand<CancelEventArgs>(OnClosing);
        }

        public IDelegateCommand LoadedCommand { get; private set; }

        public IDelegateCommand StartScanCommand { get; private set; }

		public IDelegateCommand StopScanCommand { get; private set; }

		public IDelegateCommand ModuleCommand { get; private set; }

		public IDelegateCommand CommunicationCommand { get; private set; }
       
        public IDelegateCommand SetChineseCommand { get; private set; }

		public IDelegateCommand SetEnglishCommand { get; private set; }

		public IDelegateCommand HelpCommand { get; private set; }

		public IDelegateCommand AboutCommand { get; private set; }

		public IDelegateCommand ALLSelectCommand { get; private set; }

		public IDelegateCommand SelectAllSelectCommand { get; private set; }

		public IDelegateCommand UnselectAllSelectCommand { get; private set; }

		public IDelegateCommand EffectiveSelectCommand { get; private set; }

		public IDelegateCommand InvertSelectCommand { get; private set; }

		public IDelegateCommand  BatchUpgradeSettingCommand { get; private set; }

		public IDelegateCommand  BatchDeviceUpgradeCommand { get; private set; }

		public IDelegateCommand  BatchDeviceStopUpgradeCommand { get; private set; }

        public IDelegateCommand ShowModuleUpgradeDetailsCommand { get; private set; }

        public IDelegateCommand DeviceConnectCommand { get; private set; }

        public IDelegateCommand DeviceDisconnectCommand { get; private set; }

        public IDelegateCommand MainInformationInitializationCommand { get; private set; }

        public IDelegateCommand MainInformationRefreshCommand { get; private set; }

        public IDelegateCommand RefreshMessageCommand { get; private set; }

		public IDelegateCommand UpdateVersionRefreshCommand { get; private set; }

        public IDelegateCommand UpgradeSettingCommand { get; private set; }

        public IDelegateCommand DeviceUpgradeCommand { get; private set; }

        public IDelegateCommand DeviceStopUpgradeCommand { get; private set; }

        public IDelegateCommand CloseCommand { get; private set; }

        public IDelegateCommand ClosingCommand { get; private set; }

        public AppManager AppManager => AppManager.Instance;

        /// <summary>
        /// Returns the singleton's own collection, not a copy, so selection changes made here act
        /// on the modules AppManager uses.
        /// </summary>
        public ObservableCollection<UpgradeModule> UpgradeModules => AppManager.Instance.UpgradeModules;

        #region Culture

        public bool IsChinese
        {
            get
            {
                return _IsChinese;
            }
            set
            {
                SetPropertyValue(ref _IsChinese, value, () => IsChinese);
            }
        }

        public bool IsEnglish
        {
            get { return _IsEnglish; }
            set { SetPropertyValue(ref _IsEnglish, value, () => IsEnglish); }
        }

        #endregion


        public bool IsLoading
        {
            get
            {
                return _IsLoading;
            }
            set
            {
                SetPropertyValue(ref _IsLoading, value, () => IsLoading);
            }
        }

        /// <summary>
        /// Runs once the window has loaded. It first closes the splash screen, then sets the
        /// culture flags from the app settings.
        /// </summary>
        private void Loaded()
        {
            // The splash window belongs to its own dispatcher, so DialogResult is set through
            // Invoke on that dispatcher. Setting it ends the splash's modal display.
            App.SplashScreen.Dispatcher.Invoke(new Action(() =>
            {
                App.SplashScreen.DialogResult = true;
            }));
            // Only the exact value "zh" selects Chinese. A missing key (null), "ZH" or any other
            // value falls through to English.
            if(ConfigurationManager.AppSettings["Culture"] == "zh")
            {
                IsChinese = true;
                IsEnglish = false;
            }
            else
            {
                IsEnglish = true;
                IsChinese = false;
            }
        }

        private void StartScan()
        {
            LogClass.WriteLog("Scan service start!");
            AppManager.Instance.StartScanModule();
        }

        private void StopScan()
        {
            LogClass.WriteLog("Scan service Stop!");
            AppManager.Instance.StopScanModule();
        }

        /// <summary>
        /// Modal dialog with a fresh view model each time. Its result is ignored here.
        /// </summary>
        private void ModuleSetting()
        {
            ModuleSettingViewModel vm = new ModuleSettingViewModel();
            this._uiVisualizer.ShowDialog("Bots.Terminal_ModuleSetting", vm);
        }

        private void CommunicationSetting()
        {
            CommunicationSettingViewModel vm = new CommunicationSettingViewModel();
            this._uiVisualizer.ShowDialog("Bots.Terminal_CommunicationSetting", vm);
        }

        /// <summary>
        /// Refuses to switch while any module is upgrading, but only when a window is bound.
        /// Otherwise it applies "zh" and, with a window, stops all upgrades and restarts the
        /// application. With no bound window, the flags and language change but no restart happens.
        /// </summary>
        private async void SetChinese()
        {
            bool IsUpgrading = false;

            // Stops at the first upgrading module. With modules A, B, C where only B is upgrading,
            // the loop exits at B and the message is shown.
            foreach (var item in UpgradeModules)
            {
                if (item.UpgradeDevice.IsUpgrading == true)
                {
                    IsUpgrading = true;
                    break;
                }
            }

            if (BindingWin != null)
            {
                if (IsUpgrading == true)
                {
                    MessageBox.Show(Application.Current.FindResource("Message_Isupgrading").ToString());
                    return;
                }
            }

            IsChinese = true;
            IsEnglish = false;
            App.UpdateLanguage("zh");
            if (BindingWin != null)
            {
                MetroWindow win = this.BindingWin as MetroWindow;

                var controller = await DialogManager.ShowProgressAsync(win, Application.Current.FindResource("MessageTitel_Closing").ToString(), Application.Current.FindResource("MessageContent_StopUpgrading").ToString(), false);

                // Indeterminate because StopUpgrading reports no progress.
                controller.SetIndeterminate();
                // StopUpgrading runs off the UI thread so the progress dialog stays responsive
                // while it waits.
                await Task.Run(() =>
                {
                    AppManager.Instance.StopUpgrading();
                });
                await controller.CloseAsync();

                // A new instance of the running executable is started before Shutdown, because
                // Shutdown ends this process.
                Process.Start(Application.ResourceAssembly.Location);
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Same steps as SetChinese, with "en" and the flags reversed.
        /// </summary>
        private async void SetEnglish()
        {
            bool IsUpgrading = false;

            foreach (var item in UpgradeModules)
            {
                if (item.UpgradeDevice.IsUpgrading == true)
                {
                    IsUpgrading = true;
                    break;
                }
            }

            if (BindingWin != null)
            {
                if (IsUpgrading == true)
                {
                    MessageBox.Show(Application.Current.FindResource("Message_Isupgrading").ToString());
                    return;
                }
            }

            IsEnglish = true;
            IsChinese = false;
            App.UpdateLanguage("en");

            if (BindingWin != null)
            {
                MetroWindow win = this.BindingWin as MetroWindow;

                var controller = await DialogManager.ShowProgressAsync(win, Application.Current.FindResource("MessageTitel_Closing").ToString(), Application.Current.FindResource("MessageContent_StopUpgrading").ToString(), false);

                controller.SetIndeterminate();
                await Task.Run(() =>
                {
                    AppManager.Instance.StopUpgrading();
                });
                await controller.CloseAsync();

                Process.Start(Application.ResourceAssembly.Location);
                Application.Current.Shutdown();
            }
        }

        private void Help()
        {
            HelpViewModel vm = new HelpViewModel();
            // Uses Show rather than the ShowDialog used elsewhere here. The callback passed is
            // empty, so nothing runs when the window completes.
            this._uiVisualizer.Show("Bots.Terminal_Help", vm, true, (s, e) =>
            {

            });
        }

        private void About()
        {
            AboutViewModel vm = new AboutViewModel();
            this._uiVisualizer.ShowDialog("Bots.Terminal_About", vm);
        }

        /// <summary>
        /// 切换全选状态
        /// </summary>
        private void AllSelect()
        {
            // Only flips the shared flag on AppManager. No module's ISelected is changed in this
            // method.
            AppManager.AllIsSelect = !AppManager.AllIsSelect;
        }

        private void SelectAllSelect()
        {
            UpgradeModules.ForEach(module => { module.ISelected = true; });
        }

        private void UnselectAllSelect()
        {
            UpgradeModules.ForEach(module => { module.ISelected = false; });
        }

        /// <summary>
        /// Runs on a background thread and selects a module only if it is not upgrading, is open
        /// and its version matches. For example, an open, idle, matching module is selected, then
        /// its upgrade info is read and it is closed. An open but mismatching module is deselected
        /// and closed. A closed or upgrading module is just deselected.
        /// </summary>
        private void EffectiveSelect()
        {
            Task.Run(() =>
            {
                UpgradeModules.ForEach(m =>
                {
                    if (m.UpgradeDevice.IsUpgrading == false)
                    {
                        if(m.UpgradeDevice.IsOpen == true)
                        {
                            if(m.UpgradeDevice.IsVersionMatching())
                            {
                                m.ISelected = true;                         
                                // A separate task per selected module lets GetUpgradeInfo calls
                                // run at once without holding up the loop. Close follows
                                // GetUpgradeInfo within the same task, so the info is read before
                                // the device closes.
                                Task.Run(() =>
                                {
                                    m.UpgradeDevice.GetUpgradeInfo();
                                    m.UpgradeDevice.Close();
                                });
                            }
                            else
                            {
                                m.ISelected = false;
                                m.UpgradeDevice.Close();
                            }
                        }
                        else
                        {
                            m.ISelected = false;
                        }
                    }
                    else
                    {
                        m.ISelected = false;
                    }
                });
            });
        }

        /// <summary>
        /// 反向选择 
        /// </summary>
        private void InvertSelect()
        {
            // Flips each module on its own, so a mixed selection stays mixed but inverted.
            UpgradeModules.ForEach(m => { m.ISelected = !m.ISelected; });
        }

        private void OpenBatchUpgradeSetting()
        {
            // The config dialog opens only when no module is upgrading.
            DispatcherHelper.CheckBeginInvoke(() =>
            {
                // The check runs inside CheckBeginInvoke, so it and the dialog run on the
                // dispatcher's thread.
                bool NoneUpgrading = true;

                foreach (var item in UpgradeModules)
                {
                    if (item.UpgradeDevice.IsUpgrading == true)
                    {
                        NoneUpgrading = false;
                        break;
                    }
                }

                if (NoneUpgrading == false)
                {
                    MessageBox.Show("当前有设备正在升级,请确保升级完成后进行统一配置!");
                }
                else
                {
                    ModuleUpgradeConfigAllViewModel vm = new ModuleUpgradeConfigAllViewModel();
                    // The dialog edits clones, so AppManager.ModuleUpgradeSettings changes only
                    // when the dialog hands its list back through updateUIDele.
                    AppManager.ModuleUpgradeSettings.ForEach(s => { vm.UpgradeSettings.Add(s.Clone() as ModuleUpgradeSetting); });
                    // UpdateMainUI is the only route by which the dialog's accepted settings reach
                    // AppManager and the devices.
                    vm.updateUIDele += UpdateMainUI;
                    // ToUpper makes the name match case-insensitive, so "const602" is also found.
                    // The next line dereferences the result, so such a setting must exist.
                    vm.UpgradConfig = vm.UpgradeSettings.FirstOrDefault(o => o.Name.ToUpper() == "CONST602");
                    vm.MainUpgradeFile = vm.UpgradConfig.UpgradeFiles.FirstOrDefault(o => o.IsMain == true);

                    this._uiVisualizer.ShowDialog("Bots.Terminal_ModuleUpgradeConfigAll", vm);
                }
            });
            
            
        }

        /// <summary>
        /// Applies the settings list accepted in the batch dialog. It replaces the contents of
        /// AppManager.ModuleUpgradeSettings, then in the background gives each module the new
        /// setting with the same name as its current one. For example, a module on setting "A" gets
        /// the new "A" from a list holding "A" and "B". A module whose name is absent gets null
        /// from FirstOrDefault.
        /// </summary>
        private void UpdateMainUI(List<ModuleUpgradeSetting> UpgradeSettings)
        {           
            IsLoading = true;
            // Clear then Add keeps the same collection object, so anything holding a reference to
            // it sees the new entries.
            AppManager.ModuleUpgradeSettings.Clear();
            foreach (var item in UpgradeSettings)
            {
                AppManager.ModuleUpgradeSettings.Add(item);
            }
            Task.Factory.StartNew(() =>
            {
                foreach (var item in UpgradeModules)
                {
                    item.UpgradeDevice.SetUpgradeSetting(UpgradeSettings.FirstOrDefault(o => o.Name == item.UpgradeDevice.UpgradeSetting.Name));
                    item.UpgradeDevice.RefreshUpdateVersion();
                }
                // Cleared only after every module has been updated, from the background thread.
                IsLoading = false;
            });
            
        }

        protected void BatchDeviceUpgrade()
        {         
            // A module must be both selected and report CanUpgrade. ToList never returns null, so
            // the count check alone skips an empty selection.
            var selectedModules = UpgradeModules.Where(m => m.ISelected && m.UpgradeDevice.UpgradeInfo.CanUpgrade).ToList();
            if (selectedModules != null && selectedModules.Count > 0)
            {
                foreach (var module in selectedModules)
                {
                    // Upgrades are started one after another on the calling thread. Any
                    // concurrency comes from StartUpgrade.
                    AppManager.Instance.StartUpgrade(_uiVisualizer, module);
                }
            }
        }

        protected void BatchDeviceStopUpgrade()
        {
            // Filters only by selection, not by whether a module is upgrading. AsParallel lets
            // stops for several modules run at the same time off the UI thread.
            Task.Run(() =>
            {
                var selectedModules = UpgradeModules.Where(m => m.ISelected).ToList();
                if (selectedModules != null && selectedModules.Count > 0)
                {
                    selectedModules.AsParallel().ForAll(m =>
                    {
                        AppManager.Instance.StopUpgrade(m);
                    });
                }
            });
        }

        private void ShowModuleUpgradeDetails(UpgradeModule upgradeModule)
        {
            ModuleUpgradeDetailsViewModel vm = new ModuleUpgradeDetailsViewModel(upgradeModule);
            // The dialog opens only when AppManager accepts the registration. A false return means
            // no dialog is shown.
            if (AppManager.Instance.RegisterUpgradeDetailsViewModel(vm))
            {
                this._uiVisualizer.ShowDialog("Bots.Terminal_ModuleUpgradeDetails", vm);
            }
        }

        public virtual void DeviceConnect(UpgradeModule upgradeModule)
        {
            // Opens the device synchronously on the calling thread. It is virtual, so a subclass
            // may replace it.
            upgradeModule.UpgradeDevice.Open();
        }

        protected void DeviceDisconnect(UpgradeModule upgradeModule)
        {
            upgradeModule.UpgradeDevice.Close();
        }

        /// <summary>
        /// Ignored while the module is upgrading. The dialog edits a clone of MainInfoList. Only on
        /// an explicit true result are the infos added, the device initialized and its main
        /// information read back, in that order, on a background task.
        /// </summary>
        private void MainInformationInitialization(UpgradeModule upgradeModule)
        {

            if (upgradeModule.UpgradeDevice.IsUpgrading == false)
            {
                ModuleInitializationViewModel vm = new ModuleInitializationViewModel();
                vm.MainInfos = ObjeckEX.Clone(upgradeModule.UpgradeDevice.UpgradeInfo.MainInfoList);
                var result = this._uiVisualizer.ShowDialog("Bots.Terminal_ModuleInitialization", vm);
                // ShowDialog's result is compared with true, so cancelling leaves the device
                // untouched whether it yields false or null.
                if (result == true)
                {
                    Task.Run(() =>
                    {
                        upgradeModule.UpgradeDevice.UpgradeInfo.AddMainInfos(vm.MainInfos);
                        upgradeModule.UpgradeDevice.InitializationMainInformation();
                        upgradeModule.UpgradeDevice.RefreshMainInformation();
                    });
                }
            }
            
        }

        private void MainInformationRefresh(UpgradeModule upgradeModule)
        {
            // Skipped while upgrading, so a refresh never runs during an upgrade. The device call
            // runs off the UI thread.
            if (upgradeModule.UpgradeDevice.IsUpgrading == false)
            {
                Task.Run(() =>
                {
                    upgradeModule.UpgradeDevice.RefreshMainInformation();
                });
            }
            
        }

        private void RefreshMessage(UpgradeModule upgradeModule)
        {

            if (upgradeModule.UpgradeDevice.IsUpgrading == false)
            {
                Task.Run(() =>
                {
                    // The current version is read before the update version.
                    upgradeModule.UpgradeDevice.RefreshCurrentVersion();
                    upgradeModule.UpgradeDevice.RefreshUpdateVersion();
                });
            }
            
        }

		/// <summary>
		/// Like RefreshMessage, but it also drives the status text. It shows the LoadingPackage
		/// text while the update version loads. It then shows LookDeviceSceen if the versions do
		/// not match, or clears the text if they do.
		/// </summary>
		private void UpdateVersionRefresh(UpgradeModule upgradeModule)
		{

			if (upgradeModule.UpgradeDevice.IsUpgrading == false)
			{
				Task.Run(() =>
				{
					upgradeModule.UpgradeDevice.RefreshCurrentVersion();
                    upgradeModule.UpgradeDevice.UpgradeInfo.ProgressBarValueStr = Application.Current.FindResource("LoadingPackage").ToString(); 
					upgradeModule.UpgradeDevice.RefreshUpdateVersion();
                    if (upgradeModule.UpgradeDevice.IsMatchVersion == false)
                    {
                        upgradeModule.UpgradeDevice.UpgradeInfo.ProgressBarValueStr = Application.Current.FindResource("LookDeviceSceen").ToString();
                    }
                    else
                    {
                        upgradeModule.UpgradeDevice.UpgradeInfo.ProgressBarValueStr = string.Empty;
                    }
				});
			}

		}

		/// <summary>
		/// Sets IsLoading before the dialog, which edits a clone of the module's setting. On
		/// acceptance, the edited config goes to every module whose setting has the same Name as
		/// this one, including this module. Cancelling clears IsLoading at once.
		/// </summary>
		private void OpenUpgradeSetting(UpgradeModule upgradeModule)
        {
            if (upgradeModule.UpgradeDevice.IsUpgrading == false)
            {
                IsLoading = true;
                ModuleUpgradeConfigViewModel vm = new ModuleUpgradeConfigViewModel();
                vm.UpgradConfig = upgradeModule.UpgradeDevice.UpgradeSetting.Clone() as UpgradeSetting;
                var result = this._uiVisualizer.ShowDialog("Bots.Terminal_ModuleUpgradeConfig", vm);
                if (result == true)
                {
                    // ToList fixes the set of matching modules before any task replaces their
                    // settings. It also gives the index used for the last-item check below.
                    var lstUpgradeModule = UpgradeModules.Where(o => o.UpgradeDevice.UpgradeSetting.Name == upgradeModule.UpgradeDevice.UpgradeSetting.Name).ToList();
                    foreach (var item in lstUpgradeModule)
                    {
                        // One task per module. With M1, M2, M3 sharing setting "X", three tasks
                        // start and each receives the same config object.
                        Task.Factory.StartNew(() =>
                        {
                            item.UpgradeDevice.UpgradeSetting = vm.UpgradConfig;
                            item.UpgradeDevice.UpgradeInfo.ProgressBarValueStr = Application.Current.FindResource("LoadingPackage").ToString();
                            item.UpgradeDevice.RefreshUpdateVersion();
                            if (item.UpgradeDevice.IsMatchVersion == false)
                            {
                                item.UpgradeDevice.UpgradeInfo.ProgressBarValueStr = Application.Current.FindResource("LookDeviceSceen").ToString();
                            }
                            else
                            {
                                item.UpgradeDevice.UpgradeInfo.ProgressBarValueStr = string.Empty;
                            }
                            // IsLoading is cleared by the task for the module at the end of the
                            // list, whatever order the tasks finish in.
                            if (item == lstUpgradeModule[lstUpgradeModule.Count-1]) IsLoading = false;
                        });
                    }
                }
                else
                {
                    IsLoading = false;
                }
            }
           
        }

        protected void DeviceUpgrade(UpgradeModule upgradeModule)
        {
            // Starts the clicked module with no selection or CanUpgrade filter, unlike
            // BatchDeviceUpgrade.
            AppManager.Instance.StartUpgrade(_uiVisualizer, upgradeModule);
        }

        protected void DeviceStopUpgrade(UpgradeModule upgradeModule)
        {
            AppManager.Instance.StopUpgrade(upgradeModule);
        }

        private void Close()
        {
            // Asks for the window to close through the base class. The confirmation itself runs in
            // OnClosing, reached through ClosingCommand.
            this.RaiseCloseRequest(true);
        }

        /// <summary>
        /// e.Cancel must be set before the first await, because the event has returned by the time
        /// the await resumes. Confirming sets IsClosed and closes the window again. That second
        /// Closing event is not cancelled and shuts down AppManager. Declining leaves IsClosed
        /// false, so the next attempt asks again.
        /// </summary>
        private async void OnClosing(CancelEventArgs e)
        {
            if(IsClosed == false)
            {
                e.Cancel = true;
                bool result = await ConfirmClose();
                if (result)
                {
                    IsClosed = true;
                    this.BindingWin.Close();
                }
            }
            else
            {
                AppManager.Instance.Close();
            }
        }

        /// <summary>
        /// Returns true at once when no window is bound, without stopping upgrades. Otherwise it
        /// returns false if the user declines. It returns true only after StopUpgrading has
        /// finished on a background task and the progress dialog has closed.
        /// </summary>
        private async Task<bool> ConfirmClose()
        {
            if (BindingWin != null)
            {
                MetroWindow win = this.BindingWin as MetroWindow;
                // Button texts come from the application resources, so they follow the current
                // language.
                var dialogSettings = new MetroDialogSettings()
                {
                    AffirmativeButtonText = Application.Current.FindResource("Button_Confirm").ToString(),
                    NegativeButtonText = Application.Current.FindResource("Button_Cancel").ToString(),
                    ColorScheme = MetroDialogColorScheme.Theme,
                    AnimateHide = true,
                };
                MessageDialogResult result = await DialogManager.ShowMessageAsync(win, Application.Current.FindResource("MessageTitel_Closing").ToString(), Application.Current.FindResource("MessageContent_Closing").ToString(), MessageDialogStyle.AffirmativeAndNegative, dialogSettings);
                if (result == MessageDialogResult.Affirmative)
                {
                    var controller = await DialogManager.ShowProgressAsync(win, Application.Current.FindResource("MessageTitel_Closing").ToString(), Application.Current.FindResource("MessageContent_StopUpgrading").ToString(), false);
                    controller.SetIndeterminate();
                    await Task.Run(() =>
                    {
                        AppManager.Instance.StopUpgrading();
                    });
                    await controller.CloseAsync();
                    return true;
                }
                return false;
            }
            return true;
        }
    }
}
