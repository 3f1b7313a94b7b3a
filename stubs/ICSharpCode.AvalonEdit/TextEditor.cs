// Stand-in for AvalonEdit's TextEditor: a WPF control hosting a TextArea, with the document, selection, caret and scrolling members.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit
{
	public class TextEditor : ContentControl
	{
		public static readonly DependencyProperty DocumentProperty = DependencyProperty.Register("Document", typeof(TextDocument), typeof(TextEditor),
			new FrameworkPropertyMetadata(null, (d, e) => ((TextEditor)d).OnDocumentChanged((TextDocument)e.OldValue, (TextDocument)e.NewValue)));

		public static readonly DependencyProperty SyntaxHighlightingProperty = DependencyProperty.Register("SyntaxHighlighting", typeof(IHighlightingDefinition), typeof(TextEditor),
			new FrameworkPropertyMetadata(null));

		public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(TextEditor),
			new FrameworkPropertyMetadata(false, (d, e) => ((TextEditor)d).TextArea.IsReadOnly = (bool)e.NewValue));

		public TextEditor()
		{
			TextArea = new TextArea();
			Content = TextArea;
			IsTabStop = false;
			SetCurrentValue(DocumentProperty, new TextDocument());
		}

		public TextArea TextArea { get; private set; }

		public event EventHandler DocumentChanged;

		/// <summary>
		/// Raised when the document's text changes.
		/// </summary>
		public event EventHandler TextChanged;

		public TextDocument Document
		{
			get { return (TextDocument)GetValue(DocumentProperty); }
			set { SetValue(DocumentProperty, value); }
		}

		public IHighlightingDefinition SyntaxHighlighting
		{
			get { return (IHighlightingDefinition)GetValue(SyntaxHighlightingProperty); }
			set { SetValue(SyntaxHighlightingProperty, value); }
		}

		public bool IsReadOnly
		{
			get { return (bool)GetValue(IsReadOnlyProperty); }
			set { SetValue(IsReadOnlyProperty, value); }
		}

		/// <summary>
		/// Becomes true on every text change, false when another document is assigned.
		/// </summary>
		public bool IsModified { get; set; }

		void OnDocumentChanged(TextDocument oldDocument, TextDocument newDocument)
		{
			if (oldDocument != null)
				oldDocument.TextChanged -= Document_TextChanged;
			TextArea.Document = newDocument;
			if (newDocument != null)
				newDocument.TextChanged += Document_TextChanged;
			IsModified = false;
			var handler = DocumentChanged;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		void Document_TextChanged(object sender, EventArgs e)
		{
			IsModified = true;
			var handler = TextChanged;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		/// <summary>
		/// Setting the text puts the caret at the start.
		/// </summary>
		public string Text
		{
			get { return Document == null ? "" : Document.Text; }
			set
			{
				Document.Text = value;
				CaretOffset = 0;
			}
		}

		public int LineCount
		{
			get { return Document.LineCount; }
		}

		public int CaretOffset
		{
			get { return TextArea.Caret.Offset; }
			set { TextArea.Caret.Offset = value; }
		}

		public int SelectionStart
		{
			get { return TextArea.SelectionStart; }
			set { TextArea.SelectionStart = value; }
		}

		public int SelectionLength
		{
			get { return TextArea.SelectionLength; }
			set { TextArea.SelectionLength = value; }
		}

		public string SelectedText
		{
			get { return TextArea.SelectedText; }
		}

		public void Select(int start, int length)
		{
			TextArea.Select(start, length);
		}

		/// <summary>
		/// Groups the edits up to EndChange into one undo step and one TextChanged.
		/// </summary>
		public void BeginChange()
		{
			Document.BeginUpdate();
			TextArea.BeginChange();
		}

		public void EndChange()
		{
			TextArea.EndChange();
			Document.EndUpdate();
		}

		/// <summary>
		/// Line is 1-based. Does nothing before the editor has been laid out.
		/// </summary>
		public void ScrollToLine(int line)
		{
			if (line >= 1 && line - 1 < TextArea.LineCount)
				TextArea.ScrollToLine(line - 1);
		}

		/// <summary>
		/// Brings the 1-based line into view and the 1-based column into the middle when it lies outside the view.
		/// </summary>
		public void ScrollTo(int line, int column)
		{
			ScrollToLine(line);
			if (line < 1 || line > Document.LineCount)
				return;
			var rect = TextArea.GetRectFromCharacterIndex(Document.GetOffset(line, column));
			if (!rect.IsEmpty && (rect.Left < 0 || rect.Left > TextArea.ViewportWidth))
				TextArea.ScrollToHorizontalOffset(Math.Max(0, TextArea.HorizontalOffset + rect.Left - TextArea.ViewportWidth / 2));
		}

		protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnGotKeyboardFocus(e);
			if (e.NewFocus == this)
			{
				TextArea.Focus();
				e.Handled = true;
			}
		}
	}
}
