// Stand-in for the maker's Metro controls library (Bots.TestBench.Metro.Controls and .Dialogs):
// a plain window base and plain message and progress windows in place of its themed dialogs.
using Bots.TestBench.Metro.Controls;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Bots.TestBench.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}

namespace Bots.TestBench.Metro.Controls.Dialogs
{
    public enum MessageDialogStyle
    {
        AffirmativeAndNegative
    }

    public enum MessageDialogResult
    {
        Negative,
        Affirmative
    }

    public enum MetroDialogColorScheme
    {
        Theme
    }

    public class MetroDialogSettings
    {
        public string AffirmativeButtonText { get; set; } = "OK";

        public string NegativeButtonText { get; set; } = "Cancel";

        public MetroDialogColorScheme ColorScheme { get; set; }

        public bool AnimateHide { get; set; }
    }

    public class ProgressDialogController
    {
        private readonly Window _window;
        private readonly ProgressBar _bar;

        internal ProgressDialogController(Window window, ProgressBar bar)
        {
            _window = window;
            _bar = bar;
        }

        public void SetIndeterminate()
        {
            _bar.IsIndeterminate = true;
        }

        public Task CloseAsync()
        {
            _window.Close();
            return Task.CompletedTask;
        }
    }

    public static class DialogManager
    {
        /// <summary>
        /// Shows a modal message over the window with an affirmative and a negative button, once
        /// the caller has returned to the dispatcher (a Closing handler, say).
        /// </summary>
        public static Task<MessageDialogResult> ShowMessageAsync(MetroWindow window, string title, string message, MessageDialogStyle style, MetroDialogSettings settings)
        {
            return window.Dispatcher.InvokeAsync(() => ShowMessage(window, title, message, settings)).Task;
        }

        private static MessageDialogResult ShowMessage(MetroWindow window, string title, string message, MetroDialogSettings settings)
        {
            StackPanel panel;
            Window dialog = CreateDialog(window, title, message, out panel);
            MessageDialogResult result = MessageDialogResult.Negative;
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button affirmative = new Button { Content = settings.AffirmativeButtonText, IsDefault = true, MinWidth = 80, Margin = new Thickness(0, 12, 8, 0) };
            affirmative.Click += (s, e) =>
            {
                result = MessageDialogResult.Affirmative;
                dialog.Close();
            };
            buttons.Children.Add(affirmative);
            buttons.Children.Add(new Button { Content = settings.NegativeButtonText, IsCancel = true, MinWidth = 80, Margin = new Thickness(0, 12, 0, 0) });
            panel.Children.Add(buttons);
            dialog.ShowDialog();
            return result;
        }

        /// <summary>
        /// Shows a modeless window with the message and a progress bar over the window.
        /// </summary>
        public static Task<ProgressDialogController> ShowProgressAsync(MetroWindow window, string title, string message, bool isCancelable)
        {
            StackPanel panel;
            Window dialog = CreateDialog(window, title, message, out panel);
            ProgressBar bar = new ProgressBar { Height = 16, Margin = new Thickness(0, 12, 0, 0) };
            panel.Children.Add(bar);
            dialog.Show();
            return Task.FromResult(new ProgressDialogController(dialog, bar));
        }

        private static Window CreateDialog(MetroWindow window, string title, string message, out StackPanel panel)
        {
            panel = new StackPanel { Margin = new Thickness(16), MinWidth = 300 };
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 400 });
            return new Window
            {
                Owner = window,
                Title = title,
                Content = panel,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
        }
    }
}
