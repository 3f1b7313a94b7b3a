/*
 * Shows an exception's message and a detail text, with options to send an error report and to stop
 * showing errors. The exception constructor first unwraps reflection wrappers. It then builds the
 * detail from the exception text plus any Razor template compiler errors and Data entries. The
 * string constructor shows the given text and hides the send option. When the window closes, the
 * checkbox states decide whether the exception is sent and whether error display is paused while
 * the diagnostics window opens.
 */
using TeldaVan.Core;
using TeldaVan.Core.Settings;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Utility.Injecting;
using System;
using System.Reflection;
using System.Windows;

namespace TeldaVan.Windows
{
    /// <summary>
    /// Interaction logic for ErrorWindow.xaml
    /// </summary>
    public partial class ErrorWindow : Themes.WindowBase
    {
        private string _detail;
        private Exception _exception;

        public ErrorWindow(Exception exception)
        {
            InitializeComponent();
            chbSend.IsChecked = GeneralSettings.Default.AllowSendErrorReports;
            exception = ExtractImportantException(exception);
            this._exception = exception;
            var txt = exception.Message;
            this._detail = exception.ToString();
            if(exception is RazorEngine.Templating.TemplateCompilationException)
            {
                var te = (RazorEngine.Templating.TemplateCompilationException)exception;
                this._detail += "\nTemplate compiling details:\n";
                foreach(System.CodeDom.Compiler.CompilerError err in te.Errors)
                {
                    this._detail += String.Format("line {0}, col {1}, num {2}, {3}\n", err.Line, err.Column, err.ErrorNumber, err.ErrorText);
                }
            }
            // Data entries are read dynamically as Key/Value pairs. Any failure while formatting
            // them is swallowed, so the window still opens with the text built so far.
            if (exception.Data != null) try
            {
                foreach (dynamic key in exception.Data)
                {
                    this._detail += String.Format("{0}: {1}\n", key.Key, key.Value);
                }
            }
            catch { }
            tbxError.Text = txt;
            tbxDetail.Text = _detail;
        }

        public ErrorWindow(string message, string detail)
        {
            InitializeComponent();
            // No exception is stored here, so hiding the send option keeps windowClosed from
            // trying to send one.
            this.AllowSend = false;
            tbxError.Text = message;
            this._detail = detail;
            tbxDetail.Text = detail;
        }

        public bool AllowSend {
            get { return chbSend.Visibility == System.Windows.Visibility.Visible; }
            set { chbSend.Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; }
        }

        public static Exception ExtractImportantException(Exception err)
        {
            // Peels off nested TargetInvocationException layers, so a reflection call that threw
            // ArgumentException yields the ArgumentException itself. A wrapper with no inner
            // exception is returned as is.
            while(err is TargetInvocationException && err.InnerException != null)
            {
                err = err.InnerException;
            }
            return err;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnCopy_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(_detail, TextDataFormat.Text);
            Clipboard.SetText(_detail, TextDataFormat.UnicodeText);
        }

        private void windowClosed(object sender, EventArgs e)
        {
            if(this.AllowSend && chbSend.IsChecked == true)
            {
                ErrorSendThread.SendError(this._exception);
            }
            if(chbDontShow.IsChecked == true)
            {
                DialogService.DontShowErrorsTime = DateTime.Now;
                Dialog.ShowDiagnosticsWindow();
            }
        }
    }
}
