/*
 * An editor base for XML documents that adds code folding. Folding is installed after each model
 * bind and recomputed for the whole document on every text change.
 */
using System;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Folding;
using System.Windows;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Highlighting;

namespace TeldaVan.Controls
{
    public abstract class XmlEditorControlBase : EditorControlBase
    {
        protected override void OnModelBind()
        {
            base.OnModelBind();
            InitializeFolding();
        }

        FoldingManager _foldingManager;
        XmlFoldingStrategy _foldingStrategy;

        protected void InitializeFolding()
        {
            // Deferred to ApplicationIdle priority, so installation waits until pending
            // higher-priority dispatcher work has run; until then, both folding fields stay null.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(
                () =>
                    {
                        _foldingManager = FoldingManager.Install(Editor.TextArea);
                        _foldingStrategy = new XmlFoldingStrategy();
                        _foldingStrategy.UpdateFoldings(_foldingManager, Editor.Document);
                    }
                    ));
        }

        protected override void InitializeEditor(TextEditor textEditor)
        {
            base.InitializeEditor(textEditor);
            Editor.TextChanged += new EventHandler(Editor_TextChanged);
        }

        void Editor_TextChanged(object sender, EventArgs e)
        {
            if (Editor.Document == null)
                return;
            // Text changes made before the idle callback runs are skipped here, because that
            // callback's own UpdateFoldings covers them.
            if (_foldingManager == null)
                return;
            _foldingStrategy.UpdateFoldings(_foldingManager, Editor.Document);

        }
    }
}
