/*
 * Backs the dialog that sets one main upgrade file across module settings. Browse opens a file
 * dialog for MainUpgradeFile, and OK hands UpgradeSettings to updateUIDele, writes AppManager's
 * module settings and closes.
 */
using Bots.Terminal.App.Models;
using Bots.TestBench.Device.Upgrade;
using Bots.TestBench.MVVM.Windows.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Bots.Terminal.App.ViweModel
{
    /// <summary>
    /// Picks the main upgrade file for copies of all module settings; OK hands them on and saves them.
    /// </summary>
    public class ModuleUpgradeConfigAllViewModel : ViewModel
    {
        public ModuleUpgradeConfigAllViewModel()
        {
            // MainUpgradeFile must be set before Browse runs, because PickFile reads its FilePath.
            BrowseCommand = new DelegateCommand(() => ModuleUpgradeConfigViewModel.PickFile(MainUpgradeFile));
            OkCommand = new DelegateCommand(Ok);
        }

        public ObservableCollection<ModuleUpgradeSetting> UpgradeSettings { get; } = new ObservableCollection<ModuleUpgradeSetting>();

        public ModuleUpgradeSetting UpgradConfig { get; set; }

        public UpgradeFile MainUpgradeFile { get; set; }

        public Action<List<ModuleUpgradeSetting>> updateUIDele;

        public IDelegateCommand BrowseCommand { get; private set; }

        public IDelegateCommand OkCommand { get; private set; }

        private void Ok()
        {
            // The callback receives a new list snapshot, and with no callback set only the save
            // and close happen.
            updateUIDele?.Invoke(UpgradeSettings.ToList());
            AppManager.Instance.SaveUpdateModuleSettings();
            RaiseCloseRequest(true);
        }
    }
}
