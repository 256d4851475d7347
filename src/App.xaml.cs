/*
 * Starts the WPF application. OnStartup applies the saved language and shows the splash screen on
 * its own thread. It then initializes AppManager and builds a MEF container over this assembly and
 * the assembly declaring IUIVisualizer. Each dialog window is registered with the visualizer under
 * a string key, and the main window is created with the exported MainWindowViewModel as its data
 * context. LoadLanguage swaps the string dictionary, and UpdateLanguage also calls it before
 * saving the choice.
 */
using Bots.Terminal.App.View;
using Bots.TestBench.MVVM.Windows.Interfaces;
using System;
using System.ComponentModel.Composition.Hosting;
using System.Configuration;
using System.Threading;
using System.Windows;

namespace Bots.Terminal.App
{
    public partial class App : Application
    {
        /// <summary>
        /// Shown modally on its own thread until MainWindowViewModel.Loaded sets its DialogResult.
        /// </summary>
        public static Window SplashScreen { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // A missing or unknown "Culture" value still works, since LoadLanguage treats anything
            // but "zh" as "en".
            LoadLanguage(ConfigurationManager.AppSettings["Culture"]);
            // Returns only once the splash window object exists, so SplashScreen is already set
            // when Init and the view model run.
            ShowSplashScreen();
            AppManager.Instance.Init();

            // With both assemblies in the catalog, exports from this app and from the library
            // declaring IUIVisualizer can be composed together.
            CompositionContainer container = new CompositionContainer(new AggregateCatalog(new AssemblyCatalog(typeof(App).Assembly), new AssemblyCatalog(typeof(IUIVisualizer).Assembly)));
            IUIVisualizer uiVisualizer = container.GetExportedValue<IUIVisualizer>();
            // Each string key is paired with one dialog window type before the main window and its
            // view model start.
            uiVisualizer.Register("Bots.Terminal_ModuleSetting", typeof(ModuleSettingWindow));
            uiVisualizer.Register("Bots.Terminal_CommunicationSetting", typeof(CommunicationSettingWindow));
            uiVisualizer.Register("Bots.Terminal_Help", typeof(HelpWindow));
            uiVisualizer.Register("Bots.Terminal_About", typeof(AboutWindow));
            uiVisualizer.Register("Bots.Terminal_ModuleUpgradeConfig", typeof(ModuleUpgradeConfigWindow));
            uiVisualizer.Register("Bots.Terminal_ModuleUpgradeConfigAll", typeof(ModuleUpgradeConfigAllWindow));
            uiVisualizer.Register("Bots.Terminal_ModuleUpgradeDetails", typeof(ModuleUpgradeDetailsWindow));
            uiVisualizer.Register("Bots.Terminal_ModuleInitialization", typeof(ModuleInitializationWindow));

            MainWindowViewModel vm = container.GetExportedValue<MainWindowViewModel>("MainWindowViewModel");
            MainWindow = new MainWindow { DataContext = vm };
            // Gives the view model a reference to its own window.
            vm.BindingWin = MainWindow;
            MainWindow.Show();
        }

        /// <summary>
        /// Loads the language's string dictionary and saves it as the "Culture" setting, which the
        /// next start reads.
        /// </summary>
        public static void UpdateLanguage(string lang)
        {
            LoadLanguage(lang);
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Removing first makes the key hold only the new value rather than the old one kept
            // alongside it.
            config.AppSettings.Settings.Remove("Culture");
            config.AppSettings.Settings.Add("Culture", lang);
            config.Save(ConfigurationSaveMode.Modified);
            // Without the refresh, later reads of ConfigurationManager.AppSettings in this process
            // would return the cached old value.
            ConfigurationManager.RefreshSection("appSettings");
        }

        private static void LoadLanguage(string lang)
        {
            // Clearing keeps only one language dictionary merged, and it also drops any other
            // dictionary merged at application level.
            Current.Resources.MergedDictionaries.Clear();
            // "zh" loads Lang/zh.xaml, while "fr" or null load Lang/en.xaml.
            Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/Lang/" + (lang == "zh" ? "zh" : "en") + ".xaml") });
        }

        private static void ShowSplashScreen()
        {
            // The event signals that the window exists, not that it closed, because ShowDialog
            // blocks the splash thread until then.
            ManualResetEvent created = new ManualResetEvent(false);
            Thread thread = new Thread(() =>
            {
                SplashScreen = new SplashWindow();
                created.Set();
                SplashScreen.ShowDialog();
            });
            // WPF windows need an STA thread, and a background thread does not keep the process
            // alive after the main window exits.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            created.WaitOne();
        }
    }
}
