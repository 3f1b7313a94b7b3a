// Stand-in for AvalonEdit's TextDocument: the text buffer with its line index, offset conversions, edits and change events.
using System;
using System.Collections.Generic;

namespace ICSharpCode.AvalonEdit.Document
{
	public class TextDocument
	{
		string _text = "";
		List<int> _lineStarts;
		int _updateLevel;
		bool _changedInUpdate;

		/// <summary>
		/// Raised for every single edit, right after it is applied.
		/// </summary>
		public event EventHandler<DocumentChangeEventArgs> Changed;

		/// <summary>
		/// Raised after an edit, or once at the end of a BeginUpdate/EndUpdate group that changed the text.
		/// </summary>
		public event EventHandler TextChanged;

		public string Text
		{
			get { return _text; }
			set { Replace(0, _text.Length, value ?? ""); }
		}

		public int TextLength
		{
			get { return _text.Length; }
		}

		public int LineCount
		{
			get { return LineStarts.Count; }
		}

		List<int> LineStarts
		{
			get
			{
				if (_lineStarts == null)
				{
					// A line ends at "\r\n", "\n" or "\r".
					var starts = new List<int> { 0 };
					for (int i = 0; i < _text.Length; i++)
					{
						char c = _text[i];
						if (c == '\r' && i + 1 < _text.Length && _text[i + 1] == '\n')
							i++;
						if (c == '\r' || c == '\n')
							starts.Add(i + 1);
					}
					_lineStarts = starts;
				}
				return _lineStarts;
			}
		}

		/// <summary>
		/// Lines are numbered from 1.
		/// </summary>
		public DocumentLine GetLineByNumber(int number)
		{
			var starts = LineStarts;
			if (number < 1 || number > starts.Count)
				throw new ArgumentOutOfRangeException("number", number, "Value must be between 1 and " + starts.Count);
			int start = starts[number - 1];
			int end = number < starts.Count ? starts[number] : _text.Length;
			if (number < starts.Count)
			{
				end--;
				if (_text[end] == '\n' && end > start && _text[end - 1] == '\r')
					end--;
			}
			return new DocumentLine(number, start, end - start);
		}

		public DocumentLine GetLineByOffset(int offset)
		{
			if (offset < 0 || offset > _text.Length)
				throw new ArgumentOutOfRangeException("offset", offset, "Value must be between 0 and " + _text.Length);
			int index = LineStarts.BinarySearch(offset);
			if (index < 0)
				index = ~index - 1;
			return GetLineByNumber(index + 1);
		}

		/// <summary>
		/// Line and column are 1-based; a column past the line end gives the line end.
		/// </summary>
		public int GetOffset(int line, int column)
		{
			var docLine = GetLineByNumber(line);
			return docLine.Offset + Math.Max(0, Math.Min(column - 1, docLine.Length));
		}

		public char GetCharAt(int offset)
		{
			if (offset < 0 || offset >= _text.Length)
				throw new ArgumentOutOfRangeException("offset", offset, "Value must be between 0 and " + (_text.Length - 1));
			return _text[offset];
		}

		public string GetText(int offset, int length)
		{
			return _text.Substring(offset, length);
		}

		public string GetText(ISegment segment)
		{
			return GetText(segment.Offset, segment.Length);
		}

		public void Insert(int offset, string text)
		{
			Replace(offset, 0, text);
		}

		public void Replace(ISegment segment, string text)
		{
			Replace(segment.Offset, segment.Length, text);
		}

		public void Replace(int offset, int length, string text)
		{
			if (offset < 0 || length < 0 || offset + length > _text.Length)
				throw new ArgumentOutOfRangeException("offset", offset, "Range " + offset + "+" + length + " is outside the document of length " + _text.Length);
			text = text ?? "";
			if (length == 0 && text.Length == 0)
				return;
			_text = string.Concat(_text.Substring(0, offset), text, _text.Substring(offset + length));
			_lineStarts = null;
			var changed = Changed;
			if (changed != null)
				changed(this, new DocumentChangeEventArgs(offset, length, text));
			if (_updateLevel > 0)
				_changedInUpdate = true;
			else
				OnTextChanged();
		}

		/// <summary>
		/// Groups edits: TextChanged is raised once when the outermost EndUpdate is reached.
		/// </summary>
		public void BeginUpdate()
		{
			_updateLevel++;
		}

		public void EndUpdate()
		{
			if (_updateLevel == 0)
				throw new InvalidOperationException("EndUpdate without BeginUpdate");
			if (--_updateLevel == 0 && _changedInUpdate)
			{
				_changedInUpdate = false;
				OnTextChanged();
			}
		}

		void OnTextChanged()
		{
			var handler = TextChanged;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// One edit: RemovalLength characters at Offset were replaced by InsertedText.
	/// </summary>
	public class DocumentChangeEventArgs : EventArgs
	{
		public DocumentChangeEventArgs(int offset, int removalLength, string insertedText)
		{
			Offset = offset;
			RemovalLength = removalLength;
			InsertedText = insertedText;
		}

		public int Offset { get; private set; }

		public int RemovalLength { get; private set; }

		public string InsertedText { get; private set; }

		public int InsertionLength
		{
			get { return InsertedText.Length; }
		}
	}
}
