/*
 * Runs an action on the application's UI dispatcher from any thread. CheckInvoke waits for the
 * action to finish, and CheckBeginInvoke queues it and returns.
 */
using System;
using System.Windows;

namespace Bots.Terminal.App.Helper
{
    /// <summary>
    /// Runs actions on the application's dispatcher, at once when already on it.
    /// </summary>
    public static class DispatcherHelper
    {
        public static void CheckInvoke(Action action)
        {
            // On the dispatcher thread the action simply runs inline.
            if (Application.Current.Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                Application.Current.Dispatcher.Invoke(action);
            }
        }

        public static void CheckBeginInvoke(Action action)
        {
            if (Application.Current.Dispatcher.CheckAccess())
            {
                // On the UI thread even the begin variant runs synchronously, so the action is
                // done before the call returns.
                action();
            }
            else
            {
                Application.Current.Dispatcher.BeginInvoke(action);
            }
        }
    }
}
