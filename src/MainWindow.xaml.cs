/*
 * Forwards the window's Loaded and Closing events to the view model's commands, passing the
 * Closing arguments through which closing can be cancelled.
 */
using Bots.TestBench.Metro.Controls;

namespace Bots.Terminal.App
{
    public partial class MainWindow : MetroWindow
    {
        public MainWindow()
        {
            InitializeComponent();
            Loaded += (s, e) => ((MainWindowViewModel)DataContext).LoadedCommand.Execute(null);
            Closing += (s, e) => ((MainWindowViewModel)DataContext).ClosingCommand.Execute(e);
        }
    }
}
