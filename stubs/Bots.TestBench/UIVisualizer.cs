// Stand-in for the maker's MVVM library (Bots.TestBench.MVVM.Windows.Interfaces): shows the
// window registered under a key for a view model.
using Bots.TestBench.MVVM.Windows.Mvvm;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;

namespace Bots.TestBench.MVVM.Windows.Interfaces
{
    public interface IUIVisualizer
    {
        void Register(string key, Type windowType);

        bool? ShowDialog(string key, object state);

        void Show(string key, object state, bool setOwner, EventHandler completed);
    }

    [Export(typeof(IUIVisualizer))]
    public class UIVisualizer : IUIVisualizer
    {
        private readonly Dictionary<string, Type> _windows = new Dictionary<string, Type>();

        public void Register(string key, Type windowType)
        {
            _windows[key] = windowType;
        }

        public bool? ShowDialog(string key, object state)
        {
            Window win = CreateWindow(key, state, true);
            if (state is ViewModel vm)
            {
                vm.ShownAsDialog = true;
            }
            return win.ShowDialog();
        }

        public void Show(string key, object state, bool setOwner, EventHandler completed)
        {
            Window win = CreateWindow(key, state, setOwner);
            if (completed != null)
            {
                win.Closed += completed;
            }
            win.Show();
        }

        private Window CreateWindow(string key, object state, bool setOwner)
        {
            Window win = (Window)Activator.CreateInstance(_windows[key]);
            win.DataContext = state;
            if (state is ViewModel vm)
            {
                vm.BindingWin = win;
            }
            if (setOwner && Application.Current.MainWindow != win)
            {
                win.Owner = Application.Current.MainWindow;
            }
            return win;
        }
    }
}
