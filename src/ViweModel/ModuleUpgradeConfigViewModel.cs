using Bots.TestBench.Device.Upgrade;
using Bots.TestBench.MVVM.Windows.Mvvm;
using Microsoft.Win32;

namespace Bots.Terminal.App.ViweModel
{
    /// <summary>
    /// Picks the files of an upgrade setting's copy; the caller takes UpgradConfig on true.
    /// </summary>
    public class ModuleUpgradeConfigViewModel : ViewModel
    {
        public ModuleUpgradeConfigViewModel()
        {
            BrowseCommand = new DelegateCommand<UpgradeFile>(PickFile);
            OkCommand = new DelegateCommand(() => RaiseCloseRequest(true));
        }

        public UpgradeSetting UpgradConfig { get; set; }

        public IDelegateCommand BrowseCommand { get; private set; }

        public IDelegateCommand OkCommand { get; private set; }

        /// <summary>
        /// Sets the file to the one the user picks; its full path is kept as its name.
        /// </summary>
        internal static void PickFile(UpgradeFile file)
        {
            OpenFileDialog dialog = new OpenFileDialog { FileName = file.FilePath ?? string.Empty };
            if (dialog.ShowDialog() == true)
            {
                file.Name = dialog.FileName;
                file.FilePath = dialog.FileName;
            }
        }
    }
}
