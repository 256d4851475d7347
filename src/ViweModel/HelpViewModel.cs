/*
 * Reads Help_Text from the language dictionary currently loaded, on every get.
 */
using Bots.TestBench.MVVM.Windows.Mvvm;
using System.Windows;

namespace Bots.Terminal.App.ViweModel
{
    public class HelpViewModel : ViewModel
    {
        public string HelpText
        {
            get { return Application.Current.FindResource("Help_Text").ToString(); }
        }
    }
}
