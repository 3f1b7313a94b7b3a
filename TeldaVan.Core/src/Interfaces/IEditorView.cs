/*
 * Text editor view contract: selection queries, modified flag, focus, line navigation, marker
 * service, and per-line or enclosing edits of the selection.
 */
using TeldaVan.Core.Editors;
using System;

namespace TeldaVan.Core.Interfaces
{
	public interface IEditorView
	{
		string GetSelectedText();
		int GetSelectedionStart();
		int GetSelectedionLength();
		bool IsModified { get; set; }
		void FocusEditor();
		int GetSelectionLine();
		ITextMarkerService MarkerService { get; }

		void ForEachSelectedLine(Func<string, string> lineFunc);

		void EncloseSelection(string lineBefore, string lineAfter);

		void GoToLine(int lineNumber);
	}
}
