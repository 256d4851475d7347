/*
 * App creates this window and shows it on a separate STA thread.
 */
using System.Windows;

namespace Bots.Terminal.App
{
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
        }
    }
}
