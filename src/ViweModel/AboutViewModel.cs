/*
 * The About dialog's model shows this assembly's version and closes with a true result on OK.
 */
using Bots.TestBench.MVVM.Windows.Mvvm;

namespace Bots.Terminal.App.ViweModel
{
    public class AboutViewModel : ViewModel
    {
        public AboutViewModel()
        {
            OkCommand = new DelegateCommand(() => RaiseCloseRequest(true));
        }

        public string Version
        {
            get { return typeof(AboutViewModel).Assembly.GetName().Version.ToString(); }
        }

        public IDelegateCommand OkCommand { get; private set; }
    }
}
