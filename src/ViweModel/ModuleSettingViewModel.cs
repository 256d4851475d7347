/*
 * Backs the module settings dialog over clones of AppManager's module settings. Save replaces the
 * contents of AppManager's collection with the clones and writes them.
 */
using Bots.Terminal.App.Models;
using Bots.TestBench.MVVM.Core.Extensions;
using Bots.TestBench.MVVM.Windows.Mvvm;
using System.Collections.ObjectModel;
using System.Linq;

namespace Bots.Terminal.App.ViweModel
{
    /// <summary>
    /// Edits copies of the module settings; Save puts them in place and writes them.
    /// </summary>
    public class ModuleSettingViewModel : ViewModel
    {
        public ModuleSettingViewModel()
        {
            // Each clone gets its own upgrade file list, so edits to those files don't reach the
            // originals before Save.
            ModuleUpgradeSettings = new ObservableCollection<ModuleUpgradeSetting>(AppManager.Instance.ModuleUpgradeSettings.Select(s => s.Clone() as ModuleUpgradeSetting));
            SaveCommand = new DelegateCommand(Save);
        }

        public ObservableCollection<ModuleUpgradeSetting> ModuleUpgradeSettings { get; private set; }

        public IDelegateCommand SaveCommand { get; private set; }

        private void Save()
        {
            // The collection is cleared and refilled instead of replaced, so anything holding
            // AppManager's collection object sees the new items.
            AppManager.Instance.ModuleUpgradeSettings.Clear();
            ModuleUpgradeSettings.ForEach((ModuleUpgradeSetting s) => AppManager.Instance.ModuleUpgradeSettings.Add(s));
            AppManager.Instance.SaveUpdateModuleSettings();
            RaiseCloseRequest(true);
        }
    }
}
