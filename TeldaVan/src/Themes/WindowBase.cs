using System;
using System.Windows;
using System.Windows.Interop;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Messages;

namespace TeldaVan.Themes
{
    /// <summary>
    /// Themed base of the program's dialog windows: takes its style from the theme (Theme.xaml,
    /// key typeof(WindowBase)), is owned by the main window, so CenterOwner places it over the
    /// main window and it stays in front of it, and closes when its view model dispatches a dialog
    /// result (ViewModelBase.OkDialogCommand / CancelDialogCommand).
    /// </summary>
    public class WindowBase : Window
    {
        private bool _isClosed;

        public WindowBase()
        {
            // An implicit style would match only the exact type, not the derived windows, so the
            // theme's WindowBase style is referenced explicitly.
            SetResourceReference(StyleProperty, typeof(WindowBase));
            var main = Application.Current != null ? Application.Current.MainWindow : null;
            // The owner must already be shown; a window shown before the main window (splash,
            // startup errors) stays unowned. A caller may still set Owner itself afterwards.
            if (main != null && main != this && main.IsLoaded)
            {
                Owner = main;
                ShowInTaskbar = false;
            }
            Messenger.Default.Register<DispatchDialogResult>(this, HandleDispatchDialogResult);
            // Also drops the registrations the derived windows made with this window as recipient.
            Closed += (s, e) =>
            {
                _isClosed = true;
                Messenger.Default.Unregister(this);
            };
        }

        /// <summary>
        /// A result for another model is ignored; a result without a model is for every listener.
        /// True or false closes a modal window with that DialogResult, null (cancel) just closes,
        /// so ShowDialog returns false.
        /// </summary>
        private void HandleDispatchDialogResult(DispatchDialogResult msg)
        {
            if (_isClosed || (msg.Model != null && msg.Model != DataContext))
                return;
            if (msg.Result.HasValue && ComponentDispatcher.IsThreadModal)
            {
                try
                {
                    // Setting DialogResult of a modal window closes it.
                    DialogResult = msg.Result;
                    return;
                }
                catch (InvalidOperationException)
                {
                    // This window was shown modeless while another window is modal.
                }
            }
            Close();
        }
    }
}
