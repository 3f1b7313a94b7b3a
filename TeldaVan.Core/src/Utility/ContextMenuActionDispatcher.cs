using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace TeldaVan.Core.Utility
{
    /// <summary>
    /// Holds back actions that would rebuild menus or the selection while a context menu is open;
    /// they run in order once the last open menu has closed. Outside a context menu an action runs
    /// at once.
    /// </summary>
    public static class ContextMenuActionDispatcher
    {
        private static int _openMenus;
        private static readonly List<Action> _pending = new List<Action>();

        public static void ContextMenuOpening()
        {
            _openMenus++;
        }

        public static void ContextMenuClosing()
        {
            if (_openMenus > 0)
                _openMenus--;
            if (_openMenus == 0)
                RunPending(true);
        }

        public static void Dispatch(Action action)
        {
            // A menu that was never shown (no items) raises no close, so without mouse capture
            // nothing counts as open any more.
            if (_openMenus > 0 && Application.Current != null && Application.Current.Dispatcher.CheckAccess() && Mouse.Captured == null)
            {
                _openMenus = 0;
                RunPending(false);
            }
            if (_openMenus > 0)
            {
                _pending.Add(action);
                return;
            }
            action();
        }

        /// <summary>
        /// After a close the actions wait until the dispatcher is idle, so that the clicked menu
        /// command runs first with the selection it was opened for.
        /// </summary>
        private static void RunPending(bool afterClose)
        {
            if (_pending.Count == 0)
                return;
            var actions = _pending.ToArray();
            _pending.Clear();
            Action run = () =>
            {
                foreach (var action in actions)
                    action();
            };
            if (afterClose && Application.Current != null)
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, run);
            else
                run();
        }
    }
}
