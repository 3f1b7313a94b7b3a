// Stand-in for AvalonEdit's TextArea and Caret: the editing surface, a WPF TextBox whose text is kept equal to its TextDocument.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Editing
{
	public class TextArea : TextBox
	{
		TextDocument _document;
		bool _syncing;
		int _lastCaret = -1;
		bool _entryCancelled;

		public TextArea()
		{
			Caret = new Caret(this);
			AcceptsReturn = true;
			AcceptsTab = true;
			TextWrapping = TextWrapping.NoWrap;
			HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
			// The box has inserted the typed text by the time instance handlers run.
			AddHandler(TextInputEvent, new TextCompositionEventHandler(OnTextEntered), true);
		}

		public Caret Caret { get; private set; }

		/// <summary>
		/// Raised before typed text is inserted; setting Handled stops the insertion.
		/// </summary>
		public event TextCompositionEventHandler TextEntering;

		/// <summary>
		/// Raised after typed text has been inserted into the document.
		/// </summary>
		public event TextCompositionEventHandler TextEntered;

		public TextDocument Document
		{
			get { return _document; }
			set
			{
				if (_document != null)
					_document.Changed -= Document_Changed;
				_document = value;
				if (_document != null)
					_document.Changed += Document_Changed;
				SetWholeText();
			}
		}

		void SetWholeText()
		{
			_syncing = true;
			try
			{
				Text = _document == null ? "" : _document.Text;
			}
			finally
			{
				_syncing = false;
			}
			RaiseCaretChange();
		}

		/// <summary>
		/// Applies an edit made on the document to the box, as an undoable box edit, and moves the
		/// caret the way the edit pushes it.
		/// </summary>
		void Document_Changed(object sender, DocumentChangeEventArgs e)
		{
			if (_syncing)
				return;
			if (e.Offset == 0 && e.InsertionLength == _document.TextLength)
			{
				SetWholeText();
				return;
			}
			int caret = CaretIndex;
			_syncing = true;
			try
			{
				Select(e.Offset, e.RemovalLength);
				SelectedText = e.InsertedText;
			}
			finally
			{
				_syncing = false;
			}
			if (caret > e.Offset + e.RemovalLength)
				caret += e.InsertionLength - e.RemovalLength;
			else if (caret >= e.Offset)
				caret = e.Offset + e.InsertionLength;
			CaretIndex = caret;
			RaiseCaretChange();
		}

		/// <summary>
		/// Carries a user edit of the box into the document as one replacement of the differing middle part.
		/// </summary>
		void SyncFromBox()
		{
			if (_syncing || _document == null)
				return;
			string oldText = _document.Text, newText = Text;
			if (oldText == newText)
				return;
			int max = Math.Min(oldText.Length, newText.Length);
			int prefix = 0;
			while (prefix < max && oldText[prefix] == newText[prefix])
				prefix++;
			int suffix = 0;
			while (suffix < max - prefix && oldText[oldText.Length - 1 - suffix] == newText[newText.Length - 1 - suffix])
				suffix++;
			_syncing = true;
			try
			{
				_document.Replace(prefix, oldText.Length - prefix - suffix, newText.Substring(prefix, newText.Length - prefix - suffix));
			}
			finally
			{
				_syncing = false;
			}
		}

		void RaiseCaretChange()
		{
			if (_syncing || CaretIndex == _lastCaret)
				return;
			_lastCaret = CaretIndex;
			Caret.RaisePositionChanged();
		}

		protected override void OnTextChanged(TextChangedEventArgs e)
		{
			SyncFromBox();
			base.OnTextChanged(e);
			RaiseCaretChange();
		}

		protected override void OnSelectionChanged(RoutedEventArgs e)
		{
			SyncFromBox();
			base.OnSelectionChanged(e);
			RaiseCaretChange();
		}

		protected override void OnPreviewTextInput(TextCompositionEventArgs e)
		{
			base.OnPreviewTextInput(e);
			var handler = TextEntering;
			if (!e.Handled && handler != null)
				handler(this, e);
			_entryCancelled = e.Handled;
		}

		void OnTextEntered(object sender, TextCompositionEventArgs e)
		{
			if (_entryCancelled)
			{
				_entryCancelled = false;
				return;
			}
			SyncFromBox();
			var handler = TextEntered;
			if (handler != null)
				handler(this, e);
		}
	}

	/// <summary>
	/// The caret of a TextArea; Line and Column are 1-based.
	/// </summary>
	public sealed class Caret
	{
		readonly TextArea _textArea;

		internal Caret(TextArea textArea)
		{
			_textArea = textArea;
		}

		public event EventHandler PositionChanged;

		public int Offset
		{
			get { return _textArea.CaretIndex; }
			set { _textArea.CaretIndex = value; }
		}

		public int Line
		{
			get { return _textArea.Document.GetLineByOffset(Offset).LineNumber; }
		}

		public int Column
		{
			get { return Offset - _textArea.Document.GetLineByOffset(Offset).Offset + 1; }
		}

		internal void RaisePositionChanged()
		{
			var handler = PositionChanged;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}
	}
}
