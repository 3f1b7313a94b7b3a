/*
 * Code-behind for the SQL editor view. It attaches code completion to the text editor, reports
 * caret and selection movement to the bound SqlViewModel, and sizes the lower grid row from the
 * model's current tab. Completion requests arrive as a ShowCompletionMessage through the MVVM
 * Light messenger, and only the visible control bound to the message's model acts on them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.CodeCompletion;
using TeldaVan.Behaviours;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit;
using TeldaVan.Core.ContentModels;
using System.Windows.Controls.Primitives;
using System.ComponentModel;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Messaging;

namespace TeldaVan.Controls
{
    public partial class SqlControl : EditorControlBase
    {
        public SqlControl()
        {
            InitializeComponent();
            // The insert-SQL menu gets this control's name scope so that names inside it can
            // resolve, because a menu is not part of the control's visual tree.
            NameScope.SetNameScope(mnuInsertSql, NameScope.GetNameScope(this));
            InitializeEditor(textEditor);

            _compl = CodeCompletionBehaviour.Attach(textEditor);
            Messenger.Default.Register<ShowCompletionMessage>(this, ProcessShowCompletion);

            Editor.TextArea.Caret.PositionChanged += Caret_PositionChanged;
            Editor.TextArea.SelectionChanged += TextArea_SelectionChanged;
        }

        void TextArea_SelectionChanged(object sender, EventArgs e)
        {
            ChangedCurrentPart();
        }

        void Caret_PositionChanged(object sender, EventArgs e)
        {
            ChangedCurrentPart();
        }

        void ChangedCurrentPart()
        {
            if (Model != null)
                ((SqlViewModel)Model).ChangedCurrentPart();
        }

        void ProcessShowCompletion(ShowCompletionMessage msg)
        {
            // Every SqlControl receives the broadcast, so each one ignores messages meant for
            // another model or arriving while it is hidden.
            if (msg.Model != Model)
                return;

            if (!IsVisible)
                return;

            _compl.ShowCompletion(CodeCompletionBehaviour.CompletionReason.ExplicitCommand);

        }
        /// <summary>
        /// Auto-sizing stays on until the user first finishes dragging the splitter; after that,
        /// row heights are left as the user set them for the life of this control.
        /// </summary>
        bool _autoSize = true;
        void splitterDragCompleted(object sender, DragCompletedEventArgs e)
        {
            _autoSize = false;
        }


        /// <summary>
        /// Row 1 gets a quarter of the control's height on the messages tab and half on the results
        /// tab or tab 2; for example, at 800 pixels that is 200 or 400.
        /// </summary>
        void AdjustGridSize()
        {
            var model = (SqlViewModel)_bindedModel;

            if (_autoSize && model.CurrentTabIndex == SqlViewModel.MessagesTabIndex)
            {
                layGrid.RowDefinitions[1].Height = new GridLength(this.ActualHeight / 4);
            }
            if (_autoSize && model.CurrentTabIndex == SqlViewModel.ResultsTabIndex)
            {
                layGrid.RowDefinitions[1].Height = new GridLength(this.ActualHeight / 2);
            }
            if (_autoSize && model.CurrentTabIndex == 2)
            {
                layGrid.RowDefinitions[1].Height = new GridLength(this.ActualHeight / 2);
            }
        }

        protected override void OnModelPropertyChanged(PropertyChangedEventArgs e)
        {
            base.OnModelPropertyChanged(e);

            if (e.PropertyName == "CurrentTabIndex")
            {
                AdjustGridSize();
            }
        }
        protected override void OnModelBind()
        {
            base.OnModelBind();
            // Queued on the dispatcher so the sizing runs after the current bind work rather than
            // inside it.
            this.Dispatcher.BeginInvoke(new Action(AdjustGridSize));
        }

        void btnInsertSqlOpened(object sender, RoutedEventArgs e)
        {
            mnuInsertSql.PlacementTarget = btnInsertSql;
            mnuInsertSql.Placement = PlacementMode.Bottom;
            mnuInsertSql.IsOpen = true;
        }

        CodeCompletionBehaviour _compl;

        
    }
}
