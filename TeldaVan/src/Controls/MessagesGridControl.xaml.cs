/*
 * Shows execution messages in a grid and moves the caret of a bound source editor to the line a
 * message refers to. Other code finds the grid through ScrollToMessage messages. The context menu
 * copies all message texts to the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit;
using System.Text.RegularExpressions;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.Messages;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Structure;
using GalaSoft.MvvmLight.Messaging;

namespace TeldaVan.Controls
{
    /// <summary>
    /// Interaction logic for MessagesGridControl.xaml
    /// </summary>
	
	
	
    public partial class MessagesGridControl
    {
		/// <summary>
		/// A dependency property, so the source editor can be set by binding.
		/// </summary>
		public static readonly DependencyProperty EditorProperty =
			DependencyProperty.Register("Editor", typeof(TextEditor), typeof(MessagesGridControl),
																	 new FrameworkPropertyMetadata(null));

		bool _hideScriptInfo;


        public MessagesGridControl()
        {
            InitializeComponent();
            Messenger.Default.Register<ScrollToMessage>(this, HandleScrollToMessage);
        }

        private void HandleScrollToMessage(ScrollToMessage obj)
        {
            // Reacts only when the message's model is the very collection this grid shows.
            if (errorsGrid.ItemsSource != obj.Model)
                return;
            errorsGrid.ScrollIntoView(obj.Message);
        }

        private void errorsGrid_dblClick(object sender, MouseButtonEventArgs e)
        {
	        var msg = errorsGrid.SelectedItem as ExecutableMessageItemModel;
	        if (msg == null) return;
			
			bool canBeFunction = !String.IsNullOrEmpty(msg.Procedure);
	        var sourceEditor = Editor;

			// check whether the script defines a procedure, function or view
	        if (canBeFunction && sourceEditor != null)
	        {
				string script = sourceEditor.Document.Text;
				script = DatabaseConnection.CurrentDialect.StripComments(script);
		        var m = System.Text.RegularExpressions.Regex.Match(script, @"\s*(create|alter)\s+(procedure|function|view)", RegexOptions.IgnoreCase);
		        if (m.Success)
			        canBeFunction = false;
	        }


			if (canBeFunction)
			{
				// With no object matching the procedure name, the double-click does nothing.
				var obj = DatabaseConnection.CurrentStructure.FindProgrammableLike(msg.Procedure, true, true);
				if (obj == null)
					return;
		        var scriptLines = obj.CreateSql.Split('\n');
			}
			else
			{
				if (sourceEditor == null)
					return;
				// Only 1..LineCount is accepted. Example: with 50 lines, LineNumber 0 or 51 is
				// ignored.
				if (!msg.LineNumber.HasValue || (msg.LineNumber.Value <= 0 || msg.LineNumber.Value > sourceEditor.LineCount))
					return;

				sourceEditor.Focus();
				var line = sourceEditor.Document.GetLineByNumber(msg.LineNumber.Value);
				// The caret goes to the start of the line, then the view scrolls to it.
				sourceEditor.CaretOffset = line.Offset;
				sourceEditor.ScrollToLine(line.LineNumber);
			}

        }

		public TextEditor Editor
		{
			get 
			{ 
				return (TextEditor) GetValue(EditorProperty); 
			}
			set 
			{ 
				SetValue(EditorProperty, value); 
			}
		}

	    public bool HideScriptInfo
	    {
		    get
		    {
			    return _hideScriptInfo;
		    }
		    set
		    {
				// Unchanged values return early, so column visibility is only touched on a real
				// change.
				if (_hideScriptInfo == value)
					return;
				_hideScriptInfo = value;
			    // Hides or shows the procedure and line-number columns together.
			    colProcedure.Visibility = _hideScriptInfo ? Visibility.Collapsed : Visibility.Visible;
			    colLineNumber.Visibility = _hideScriptInfo ? Visibility.Collapsed : Visibility.Visible;
		    }
	    }

	    private void MenuItem_Click(object sender, RoutedEventArgs e)
	    {
			// Copies every message in ItemsSource, not just the selected ones, one per line. Any
			// other ItemsSource type copies nothing.
			var items = errorsGrid.ItemsSource as IEnumerable<ExecutableMessageItemModel>;
			if (items == null) return;

			var builder = new StringBuilder();
			foreach (var msg in items)
			{
				builder.AppendLine(msg.Message);
			}
		    GuiTool.CopyToClipboard(builder.ToString());
	    }
    }
}
