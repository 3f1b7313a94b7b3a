/*
 * Switches the workspace to one of two predefined layouts. Activate shows a wait message on this
 * model and on the main window, then queues DoActivate on the dispatcher at ApplicationIdle
 * priority. DoActivate sends the load message and clears both wait messages.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using TeldaVan.Core.Messages;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.DialogModels
{
    public class LayoutWizardModel: ViewModelBase
    {
        public ICommand ActivateLayoutCommand { get; private set; }

        public LayoutWizardModel()
        {
            ActivateLayoutCommand = new RelayCommand(p => Activate(p.ToString()));
        }

        public void ActivateClassic()
        {
            Activate("Classic");
        }

        public void ActivateModern()
        {
            Activate("Modern");
        }


        private void Activate(string layout)
        {
            SetWaitMessage("Changing layout...");
            MainWindow.MainWindowModel.Instance.SetWaitMessage("Changing layout...");
            // ApplicationIdle priority lets higher-priority dispatcher work, such as rendering the
            // wait message, run before the layout load starts.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(
                    () => DoActivate(layout)
                ));
        }

        private void DoActivate(string layout)
        {
            var message = new LoadWorkspaceLayout();
            // A name other than Classic or Modern leaves PredefinedLayoutName unset on the message
            // that is sent.
            switch (layout)
            {
                case "Classic": message.PredefinedLayoutName = "TeldaVan.Data.ClassicalLayout.xml"; break;
                case "Modern": message.PredefinedLayoutName = "TeldaVan.Data.ModernLayout.xml"; break;
            }
            MainWindow.MainWindowModel.Instance.SendLoadLayoutMessage(message);
            ClearWaitMessage();
            MainWindow.MainWindowModel.Instance.ClearWaitMessage();
        }
    }
}
