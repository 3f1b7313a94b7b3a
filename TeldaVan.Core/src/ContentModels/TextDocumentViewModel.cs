/*
 * Abstract base for editor documents backed by an AvalonEdit TextDocument whose commands act
 * through an attached IEditorView. A view registers with AttachView. Until then, commenting,
 * uncommenting, go-to-line and focusing do nothing, and text changes do not mark the document
 * modified. GetEditorText and SetEditorText expose Document.Text to the base class, and
 * SetEditorText clears the modified flag after loading. InvokableAction runs work inline on the
 * main thread and otherwise queues it to the UI task factory.
 */
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Settings;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Utility;
using GalaSoft.MvvmLight.Threading;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.TreeView;
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using DbShell.Driver.Common;
using Fluent;
using DbShell.Driver.Common.CommonDataLayer;
using TeldaVan.Core.Maps;
using TeldaVan.Core.Interfaces;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;
using DotSpatial.Projections;
using TeldaVan.Core.DialogModels;

namespace TeldaVan.Core.ContentModels
{
    public abstract class TextDocumentViewModel : TextFileViewModel
    {
        public ICSharpCode.AvalonEdit.Document.TextDocument Document { get; private set; }
        protected IEditorView AttachedView { get; private set; }

        public ICommand ShowCompletionCommand { get; private set; }
        public ICommand GoToLineCommand { get; private set; }
        public ICommand CommentSelectionCommand { get; private set; }
        public ICommand UncommentSelectionCommand { get; private set; }


        protected TextDocumentViewModel()
        {
            Document = new TextDocument();
            Document.TextChanged += Document_TextChanged;
            ShowCompletionCommand = new RelayCommand(
                p => ShowCompletion(),
                p => Licensing.HasFeature("code_completion")
            );
            CommentSelectionCommand = new RelayCommand(
                p => CommentSelection(),
                p => true
            );
            UncommentSelectionCommand = new RelayCommand(
                p => UncommentSelection(),
                p => true
            );
            GoToLineCommand = new RelayCommand(p => GoToLine());
        }

        void UncommentSelection()
        {
            if (AttachedView != null)
            {
                // Rewrites each selected line. "-- x" becomes "x". Otherwise the first "--" is
                // removed when it follows only whitespace, so "  --x" becomes "  x". Other lines
                // are unchanged.
                AttachedView.ForEachSelectedLine(line =>
                {
                    if (line.StartsWith("-- "))
                    {
                        return line.Substring(3);
                    }
                    if (line.TrimStart().StartsWith("--"))
                    {
                        var st = line.IndexOf("--");
                        return line.Substring(0, st) + line.Substring(st + 2);
                    }
                    return line;
                });
            }
        }

        void CommentSelection()
        {
            if(AttachedView != null)
            {
                // Prefixes every selected line, including empty ones, with "-- ".
                AttachedView.ForEachSelectedLine(line => "-- " + line);
            }
        }

        void ShowCompletion()
        {
            // Sends the request through the MVVM Light messenger with this model attached.
            // Whatever handles it is registered elsewhere.
            Messenger.Default.Send(new ShowCompletionMessage() { Model = this });
        }

        void GoToLine()
        {
            if (AttachedView == null)
                return;
            var currentLine = AttachedView.GetSelectionLine();
            // The dialog is prefilled with the caret's line, and the document's line count bounds
            // the input.
            var model = new LineNumberDialogModel() {LineNumber = currentLine, LineNumberCount = Document.LineCount};
            if (Injecting.Dialog.ShowLineNumberDialog(model))
            {
                AttachedView.GoToLine(model.LineNumber);
            }
        }

        private void Document_TextChanged(object sender, EventArgs e)
        {
            OnTextChanged();
        }


        protected virtual void OnTextChanged()
        {
            if (AttachedView != null)
            {
                Modify();
            }
        }

        public void AttachView(IEditorView view)
        {
            AttachedView = view;
        }

        protected void InvokableAction(Action action)
        {

            // On the main thread the action runs immediately. From any other thread it is queued
            // on the UI task factory, and the method returns without waiting.
            if (Thread.CurrentThread == _mainThread)
                action();
            else
                _uiFactory.StartNew(action);
        }

        public void FocusEditor()
        {
            if(AttachedView != null)
                AttachedView.FocusEditor();
        }

        public override string GetEditorText()
        {
            return Document.Text;
        }

        public override void SetEditorText(string value)
        {
            // Setting Text raises TextChanged, which calls Modify when a view is attached.
            // Unmodify afterwards clears that flag, so loading text does not count as an edit.
            Document.Text = value;
            Unmodify();
        }
    }
}
