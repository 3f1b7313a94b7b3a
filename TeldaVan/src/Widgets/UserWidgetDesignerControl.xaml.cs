/*
 * Attaches code completion to this designer's text editor. It opens the completion list when a
 * ShowCompletionMessage for this control's own model arrives on the default messenger.
 */
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using TeldaVan.Core.Utility;
using TeldaVan.Core;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.ContentModels;
using TeldaVan.Controls;
using TeldaVan.Behaviours;

namespace TeldaVan.Widgets
{
    /// <summary>
    /// Interaction logic for UserWidgetDesignerControl.xaml
    /// </summary>
    public partial class UserWidgetDesignerControl : EditorControlBase
    {
        CodeCompletionBehaviour _compl;
        public UserWidgetDesignerControl()
        {
            InitializeComponent();
            InitializeEditor(textEditor);
            _compl = CodeCompletionBehaviour.Attach(textEditor);
            // Registered after _compl is assigned, because the handler uses it.
            Messenger.Default.Register<ShowCompletionMessage>(this, ProcessShowCompletion);
        }

        private void ProcessShowCompletion(ShowCompletionMessage msg)
        {
            // The object casts force a reference comparison. Only the designer showing that exact
            // model instance reacts, even if the model type overloads ==.
            if ((object)msg.Model == (object)Model)
                _compl.ShowCompletion(CodeCompletionBehaviour.CompletionReason.ExplicitCommand);
        }
    }
}
