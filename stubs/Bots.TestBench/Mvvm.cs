// Stand-in for the maker's MVVM library (Bots.TestBench.MVVM.Windows.Mvvm): view model bases,
// commands and the MEF export of view models.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;

namespace Bots.TestBench.MVVM.Windows.Mvvm
{
    public class SimpleViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Sets the field and raises PropertyChanged; returns false when the value was already set.
        /// </summary>
        protected bool SetPropertyValue<T>(ref T field, T value, Expression<Func<T>> property)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(((MemberExpression)property.Body).Member.Name));
            return true;
        }
    }

    public class ViewModel : SimpleViewModel
    {
        /// <summary>
        /// The window showing this view model.
        /// </summary>
        public Window BindingWin { get; set; }

        internal bool ShownAsDialog { get; set; }

        /// <summary>
        /// Closes BindingWin; a dialog hands result back as its DialogResult.
        /// </summary>
        public void RaiseCloseRequest(bool? result)
        {
            if (BindingWin == null)
            {
                return;
            }
            if (ShownAsDialog)
            {
                BindingWin.DialogResult = result;
            }
            else
            {
                BindingWin.Close();
            }
        }
    }

    public interface IDelegateCommand : ICommand
    {
    }

    public class DelegateCommand : IDelegateCommand
    {
        private readonly Action _execute;

        public DelegateCommand(Action execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }

    public class DelegateCommand<T> : IDelegateCommand
    {
        private readonly Action<T> _execute;

        public DelegateCommand(Action<T> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute((T)parameter);
        }
    }

    /// <summary>
    /// Exports the view model to MEF under the given contract name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ExportViewModelAttribute : ExportAttribute
    {
        public ExportViewModelAttribute(string name) : base(name)
        {
        }
    }
}
