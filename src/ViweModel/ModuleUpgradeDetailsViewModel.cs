using Bots.Terminal.App.Models;
using Bots.TestBench.MVVM.Windows.Mvvm;

namespace Bots.Terminal.App.ViweModel
{
    /// <summary>
    /// The details of one device; its window hands it back to AppManager when it closes.
    /// </summary>
    public class ModuleUpgradeDetailsViewModel : ViewModel
    {
        public ModuleUpgradeDetailsViewModel(UpgradeModule upgradeModule)
        {
            UpgradeModule = upgradeModule;
        }

        public UpgradeModule UpgradeModule { get; private set; }
    }
}
