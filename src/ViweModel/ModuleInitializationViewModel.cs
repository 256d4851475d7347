using Bots.TestBench.Device.Upgrade;
using Bots.TestBench.MVVM.Windows.Mvvm;
using System.Collections.Generic;

namespace Bots.Terminal.App.ViweModel
{
    /// <summary>
    /// Edits the values of a copy of the main information; the caller writes it on true.
    /// </summary>
    public class ModuleInitializationViewModel : ViewModel
    {
        public ModuleInitializationViewModel()
        {
            OkCommand = new DelegateCommand(() => RaiseCloseRequest(true));
        }

        public List<MainInfo> MainInfos { get; set; }

        public IDelegateCommand OkCommand { get; private set; }
    }
}
