/*
 * Wraps an AvalonEdit TextEditor as an editor view that selection-based commands and the find
 * behaviour work through. A subclass hands in its editor through InitializeEditor, which must run
 * before the other members are used. Line-oriented edits (EncloseSelection, ForEachSelectedLine)
 * first turn the selection into whole line numbers with GetSelectionLines, then edit and reselect
 * inside one BeginChange/EndChange group. When DataContext changes, the control closes and unhooks
 * the view model it held before, then opens and hooks the new one, and forwards that model's
 * PropertyChanged events to overridable hooks.
 */
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using System;
using System.ComponentModel;
using System.Windows;
using TeldaVan.Behaviours;
using TeldaVan.Core.Editors;
using TeldaVan.Core.Interfaces;
using System.Windows.Controls;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.Utility;

namespace TeldaVan.Controls
{
	public class EditorControlBase : UserControl, IEditorView
	{
		public TextEditor Editor;
		/// <summary>
		/// The view model hooked at the last DataContext change. It differs from Model while a
		/// change is being processed, which is what lets the old model be closed.
		/// </summary>
		protected ViewModelBase _bindedModel;

		TextMarkerService _markerService;

		public string GetSelectedText()
		{
			return Editor.SelectedText;
		}

		public int GetSelectedionStart()
		{
			return Editor.SelectionStart;
		}

		public int GetSelectedionLength()
		{
			return Editor.SelectionLength;
		}

		public int GetSelectionLine()
		{
			var line = Editor.Document.GetLineByOffset(Editor.SelectionStart);
			return line.LineNumber;
		}

		/// <summary>
		/// Finds the 1-based first and last lines the selection covers. The last line is dropped
		/// when the selection ends past its text end, or after only whitespace on it.
		/// Example: a selection from line 2 column 0 to line 4 column 0 gives lines 2..3. The
		/// result always has at least the start line.
		/// </summary>
		private void GetSelectionLines(out int startLine, out int endLine)
		{
			var endOffset = Editor.SelectionStart + Editor.SelectionLength;
			var begLine = Editor.Document.GetLineByOffset(Editor.SelectionStart);
			startLine = begLine.LineNumber;
			var lastLine = Editor.Document.GetLineByOffset(endOffset);
			endLine = lastLine.LineNumber;
			var str = Editor.Document.GetText(lastLine);
			var pos = endOffset - lastLine.Offset;
			if (
				pos > str.Length ||
				string.IsNullOrWhiteSpace(str.Substring(0, pos))
			)
				endLine--;

			if (endLine < startLine)
				endLine = startLine;
		}

		public void EncloseSelection(string lineBefore, string lineAfter)
		{
			// BeginChange/EndChange group both inserts into a single undo step.
			Editor.BeginChange();
			int line1, line2;
			GetSelectionLines(out line1, out line2);

			var startLine = Editor.Document.GetLineByNumber(line1);
			var endLine = Editor.Document.GetLineByNumber(line2);

			// The line after is inserted first, so startLine.Offset is still right for the second
			// insert.
			Editor.Document.Insert(endLine.EndOffset, "\n" + lineAfter);
			Editor.Document.Insert(startLine.Offset, lineBefore + "\n");

			startLine = Editor.Document.GetLineByNumber(line1);
			endLine = Editor.Document.GetLineByNumber(line2 + 2);
			Editor.Select(startLine.Offset, endLine.EndOffset - startLine.Offset);
			Editor.EndChange();
		}

		public void GoToLine(int lineNumber)
		{
			// lineNumber is 1-based and must lie within the document.
			var line = Editor.Document.GetLineByNumber(lineNumber);
			Editor.SelectionStart = line.Offset;
			Editor.ScrollToLine(lineNumber);
		}


		public void ForEachSelectedLine(Func<string, string> lineFunc)
		{
			Editor.BeginChange();
			int startLine, endLine;
			GetSelectionLines(out startLine, out endLine);

			// Replace swaps only the line's text and keeps its delimiter, so line numbers stay
			// fixed as long as lineFunc returns text with no line break.
			for (int i = startLine; i <= endLine; i++)
			{
				var docLine = Editor.Document.GetLineByNumber(i);
				var text = Editor.Document.GetText(docLine);
				var newText = lineFunc.Invoke(text);
				Editor.Document.Replace(docLine, newText);
			}
;
			// The whole processed line range is reselected, so repeated calls act on the same
			// lines.
			var firstLine = Editor.Document.GetLineByNumber(startLine);
			var lastLine = Editor.Document.GetLineByNumber(endLine);
			Editor.Select(firstLine.Offset, (lastLine.EndOffset - firstLine.Offset));
			Editor.EndChange();

		}

		public bool IsModified
		{
			get
			{
				// Editor is null until InitializeEditor runs, and the getter then reports false.
				if (Editor == null) return false;
				return Editor.IsModified;
			}
			set { Editor.IsModified = value; }
		}

		public void FocusEditor()
		{
			Editor.Focus();
		}

		public ITextMarkerService MarkerService
		{
			get { return _markerService; }
		}

		protected virtual void InitializeEditor(TextEditor textEditor)
		{
			Editor = textEditor;
			// The marker service is created before the find behaviour because that behaviour
			// receives it.
			_markerService = new TextMarkerService(Editor);
			FindDialogBehaviour.InitializeFindBehaviour(this, Editor, MarkerService);
		}

		public ViewModelBase Model
		{
			get { return DataContext as ViewModelBase; }
		}

		public TextDocumentViewModel TextModel
		{
			get { return DataContext as TextDocumentViewModel; }
		}

		public TextDocumentViewModel BindedTextModel
		{
			get { return _bindedModel as TextDocumentViewModel; }
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property.Name == "DataContext")
			{
				// Model and TextModel already read the new DataContext here, while BindedTextModel
				// still gives the old model. Example: switching from A to B runs B.AttachView,
				// A.Close, A unhooked, B.Open, B hooked.
				if (TextModel != null)
				{
					TextModel.AttachView(this);
				}

				if (BindedTextModel != null)
				{
					BindedTextModel.Close();
				}

				if (_bindedModel != null)
				{
					_bindedModel.PropertyChanged -= _bindedModel_PropertyChanged;
					OnModelUnbind();
				}

				// A DataContext that isn't a ViewModelBase leaves nothing bound.
				_bindedModel = Model;

				if (BindedTextModel != null)
				{
					BindedTextModel.Open();
				}

				if (_bindedModel != null)
				{
					_bindedModel.PropertyChanged += _bindedModel_PropertyChanged;
					OnModelBind();
				}
			}
		}

		protected virtual void OnModelUnbind()
		{
		}

		protected virtual void OnModelBind()
		{
		}

		void _bindedModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			OnModelPropertyChanged(e);
		}

		protected virtual void OnModelPropertyChanged(PropertyChangedEventArgs e)
		{
		}
	}
}
