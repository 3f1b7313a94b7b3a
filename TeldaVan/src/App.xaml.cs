using System;
using System.Windows;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Messaging;
using log4net;
using TeldaVan.Core;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Messages;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using TeldaVan.MainWin;
using TeldaVan.Windows;
using Unity;

namespace TeldaVan
{
    /// <summary>
    /// The program's start: logging and the dialog service first, then the splash while the main
    /// window model and its modules are built, the command line, the main window, the licence
    /// check, and at last the start-up project.
    /// </summary>
    public partial class App : Application
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(App));

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Keeps the last log events for the diagnostics window and error reports.
            LimitedMemoryAppender.Initialize();
            ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).Configured = true;
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += (s, args) => _log.Fatal("Unhandled error", args.ExceptionObject as Exception);

            var dialogs = new DialogService();
            Injecting.Container.RegisterInstance<IDialogService>(dialogs);
            // Dialog.ConfirmSql asks through this message; unanswered, the SQL would not run. The
            // handler is a closure, so the messenger must hold it strongly.
            Messenger.Default.Register<ConfirmSqlMessage>(this, msg =>
            {
                msg.Args.Result = dialogs.ConfirmSql(msg.Args.Sql, msg.Args.Connection);
                msg.ReportHandled(true);
            }, true);

            try
            {
                Start(e.Args);
            }
            catch (Exception ex)
            {
                dialogs.ShowError(ex, true);
                // Without a main window the program cannot go on.
                if (!(MainWindow is MainWindow))
                    Shutdown(1);
            }
        }

        private void Start(string[] args)
        {
            var splash = new SplashScreenWindow();
            splash.Show();
            // Lets the splash paint before the model is built.
            Dispatcher.Invoke(new Action(() => { }), DispatcherPriority.ContextIdle);

            var model = MainWindowModel.Instance;
            ReadCommandLine(args, model);
            var window = new MainWindow();
            MainWindow = window;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            window.Show();
            splash.Close();

            Licensing.AfterStartCheck();
            model.OnWindowStartup();
        }

        /// <summary>
        /// The form that MainWindowModel.OpenProjectInNewWindow and
        /// DatabaseProjectItem.OpenConnectionInNewWindow write: --project "file.dbm" --connection
        /// "server item" --database "db" --linkedServer "name"; an empty value means none. Without
        /// --project the default project opens, so that the backstage (shown at start unless the
        /// main window is to open) has a project behind it.
        /// </summary>
        private static void ReadCommandLine(string[] args, MainWindowModel model)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--"))
                    continue;
                string name = args[i].Substring(2);
                if (i + 1 >= args.Length)
                    break;
                string value = args[++i];
                if (value == "")
                    value = null;
                switch (name.ToLowerInvariant())
                {
                    case "project":
                        model.OpenProjectOnStartup = value;
                        break;
                    case "connection":
                        model.OpenConnectionOnStartup = value;
                        break;
                    case "database":
                        model.OpenDatabaseOnStartup = value;
                        break;
                    case "linkedserver":
                        model.OpenLinkedServerOnStartup = value;
                        break;
                }
            }
            if (model.OpenProjectOnStartup == null)
            {
                model.OpenProjectOnStartup = ProjectManager.DefaultProject;
            }
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            e.Handled = true;
            Injecting.Dialog.ShowError(e.Exception, true);
        }
    }
}
