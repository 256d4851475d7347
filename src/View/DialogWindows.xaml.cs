/*
 * Code-behind for the dialog windows App registers with the visualizer. Each one only loads its
 * XAML, except the details window, which hands its view model back to AppManager once closed.
 */
using Bots.Terminal.App.ViweModel;
using System.Windows;

namespace Bots.Terminal.App.View
{
    public partial class ModuleSettingWindow : Window
    {
        public ModuleSettingWindow()
        {
            InitializeComponent();
        }
    }

    public partial class CommunicationSettingWindow : Window
    {
        public CommunicationSettingWindow()
        {
            InitializeComponent();
        }
    }

    public partial class HelpWindow : Window
    {
        public HelpWindow()
        {
            InitializeComponent();
        }
    }

    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }
    }

    public partial class ModuleUpgradeConfigWindow : Window
    {
        public ModuleUpgradeConfigWindow()
        {
            InitializeComponent();
        }
    }

    public partial class ModuleUpgradeConfigAllWindow : Window
    {
        public ModuleUpgradeConfigAllWindow()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Hands its view model back to AppManager when it closes, so the details of the port can be
    /// opened again.
    /// </summary>
    public partial class ModuleUpgradeDetailsWindow : Window
    {
        public ModuleUpgradeDetailsWindow()
        {
            InitializeComponent();
            // The cast expects DataContext to be a ModuleUpgradeDetailsViewModel when the window
            // closes. Any other type throws InvalidCastException inside the handler, and a null
            // DataContext passes null to AppManager.
            Closed += (s, e) => AppManager.Instance.CancellationUpgradeDetailsViewModel((ModuleUpgradeDetailsViewModel)DataContext);
        }
    }

    public partial class ModuleInitializationWindow : Window
    {
        public ModuleInitializationWindow()
        {
            InitializeComponent();
        }
    }
}
