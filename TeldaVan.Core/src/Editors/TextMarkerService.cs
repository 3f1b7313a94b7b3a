using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;

namespace TeldaVan.Core.Editors
{
	/// <summary>
	/// Keeps the text markers of one editor: their offsets follow the edits of the document, and
	/// assigning another document drops them.
	/// </summary>
	public class TextMarkerService : ITextMarkerService
	{
		readonly TextEditor _editor;
		readonly List<TextMarker> _markers = new List<TextMarker>();
		TextDocument _document;

		public TextMarkerService(TextEditor editor)
		{
			_editor = editor;
			editor.DocumentChanged += Editor_DocumentChanged;
			Editor_DocumentChanged(this, EventArgs.Empty);
		}

		void Editor_DocumentChanged(object sender, EventArgs e)
		{
			if (_document != null)
				_document.Changed -= Document_Changed;
			RemoveAll(x => true);
			_document = _editor.Document;
			if (_document != null)
				_document.Changed += Document_Changed;
		}

		/// <summary>
		/// Text inserted at a marker's start pushes the marker right and is not taken into it; text
		/// inserted at its end stays outside too. A replaced range collapses to the end of the new
		/// text, e.g. a marker [2,5) after Replace(0, 4, "xy") becomes [2,3).
		/// </summary>
		void Document_Changed(object sender, DocumentChangeEventArgs e)
		{
			foreach (var m in _markers)
			{
				int start = Move(m.StartOffset, e, true), end = Move(m.EndOffset, e, false);
				m.StartOffset = start;
				m.Length = Math.Max(0, end - start);
			}
		}

		static int Move(int offset, DocumentChangeEventArgs e, bool isStart)
		{
			if (offset < e.Offset || (!isStart && offset == e.Offset))
				return offset;
			if (offset >= e.Offset + e.RemovalLength)
				return offset - e.RemovalLength + e.InsertionLength;
			return e.Offset + e.InsertionLength;
		}

		public ITextMarker Create(int startOffset, int length)
		{
			var marker = new TextMarker(this) { StartOffset = startOffset, Length = length };
			_markers.Add(marker);
			return marker;
		}

		public IEnumerable<ITextMarker> TextMarkers
		{
			get { return _markers.ToList(); }
		}

		public void Remove(ITextMarker marker)
		{
			var m = marker as TextMarker;
			if (m != null && _markers.Remove(m))
				m.OnDeleted();
		}

		public void RemoveAll(Predicate<ITextMarker> predicate)
		{
			foreach (var m in _markers.Where(x => predicate(x)).ToList())
				Remove(m);
		}

		/// <summary>
		/// A marked range with its colours, decoration, tag and tool tip.
		/// </summary>
		sealed class TextMarker : ITextMarker
		{
			readonly TextMarkerService _service;

			public TextMarker(TextMarkerService service)
			{
				_service = service;
			}

			public int StartOffset { get; set; }
			public int Length { get; set; }

			public int EndOffset
			{
				get { return StartOffset + Length; }
			}

			public void Delete()
			{
				_service.Remove(this);
			}

			public bool IsDeleted { get; private set; }

			public event EventHandler Deleted;

			internal void OnDeleted()
			{
				IsDeleted = true;
				Deleted?.Invoke(this, EventArgs.Empty);
			}

			public Color? BackgroundColor { get; set; }
			public Color? ForegroundColor { get; set; }
			public TextMarkerType MarkerType { get; set; }
			public Color MarkerColor { get; set; }
			public object Tag { get; set; }
			public object ToolTip { get; set; }
		}
	}
}
