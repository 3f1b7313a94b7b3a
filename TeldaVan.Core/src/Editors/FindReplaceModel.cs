/*
 * Runs find and replace for an AvalonEdit TextEditor. It holds the search options, builds a Regex
 * from them, and uses a text marker service to paint every match yellow and the current hit light
 * gray. SetEditor attaches the editor and marker service. The commands can run only once an editor
 * is set and the search text is non-empty. Changing the search text or the regex, whole-word or
 * case options re-highlights at once. FindText, Replace and ReplaceAll share CurrentSearchMarker
 * as the cursor for stepping through matches, and ClosedSearch turns that marker back into a
 * selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.Utility;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using System.Text.RegularExpressions;
using System.Windows.Input;
using System.Windows.Media;
using TeldaVan.Core.Utility.Injecting;


namespace TeldaVan.Core.Editors
{
    public class FindReplaceModel : ViewModelBase
    {

        private string _textToFind;
        public string TextToFind
        {
            get
            {
                return _textToFind;
            }
            set
            {
                _textToFind = value;
                // Every assignment clears and redraws the yellow highlights, so typing in a bound
                // search box updates them on each keystroke.
                HiglightSearchedText();
            }
        }
        /// <summary>
        /// Marks the current hit. While it is set, forward searches continue after its end and
        /// backward searches end before its start. Null means no current hit, and the next forward
        /// search starts at the selection start.
        /// </summary>
        public ITextMarker CurrentSearchMarker;

        private bool _useRegEx;
        public bool UseRegEx
        {
            get
            {
                return _useRegEx;
            }
            set
            {
                _useRegEx = value;
                HiglightSearchedText();
                NotifyChanged("UseRegEx");
                // NotUseRegEx is derived from the same field, so its notification is raised here
                // too.
                NotifyChanged("NotUseRegEx");
            }
        }
        public bool NotUseRegEx
        {
            get
            {
                return !_useRegEx;
            }
        }

        bool _wholeWord;
        public bool WholeWord
        {
            get
            {
                return _wholeWord;
            }
            set
            {
                _wholeWord = value;
                HiglightSearchedText();
            }
        }

        bool _caseSensitive;
        public bool CaseSensitive
        {
            get
            {
                return _caseSensitive;
            }
            set
            {
                _caseSensitive = value;
                HiglightSearchedText();
            }
        }

        private bool _isRegexError;
        public bool IsRegexError
        {
            get
            {
                return _isRegexError;
            }
            set
            {
                _isRegexError = value;
                NotifyChanged("IsRegexError");
            }
        }

        public string ReplacementText { get; set; }
        public TextEditor Editor { get; private set; }
        public ITextMarkerService MarkerService { get; private set; }
        /// <summary>
        /// ClosedSearch runs before the fields are overwritten, so the previous editor's current
        /// marker is turned into a selection and removed while Editor and MarkerService still point
        /// at that old pair. Only a single-line selection becomes the search text; a multi-line
        /// selection is left in place to act as the search range.
        /// </summary>
        public void SetEditor(TextEditor editor, ITextMarkerService markerService)
        {
            ClosedSearch();

            this.Editor = editor;
            this.MarkerService = markerService;

            if (editor.SelectionLength > 0 && !editor.SelectedText.Contains("\n"))
            {
                TextToFind = editor.SelectedText;
            }
        }

        /// <summary>
        /// With previous set, RightToLeft makes a ranged Match return the last hit before the range
        /// end. For example, "ab" in "abab" over 0..4 gives index 2 instead of 0. IsRegexError is
        /// reset on every call, so it reflects only the latest pattern.
        /// </summary>
        public Regex GetRegEx(bool previous)
        {
            IsRegexError = false;

            Regex regEx = null;
            var op = RegexOptions.None;
            if (previous)
                op |= RegexOptions.RightToLeft;
            if (!CaseSensitive)
                op |= RegexOptions.IgnoreCase;
            if (UseRegEx)
            {
                try
                {
                    regEx = new Regex(TextToFind ?? "", op);
                }
                catch
                {
                    IsRegexError = true;
                }
            }
            // An invalid pattern sets IsRegexError and falls back to a literal search. WholeWord
            // applies only to this literal path.
            if (regEx == null)
            {
                string txt = Regex.Escape(TextToFind ?? "");
                // Word boundaries make "cat" match in "a cat" but not in "concat".
                if (WholeWord)
                    txt = @"\b" + txt + @"\b";
                regEx = new Regex(txt, op);
            }
            return regEx;
        }

        public ICommand FindNextCommand { get; set; }
        public ICommand FindPreviousCommand { get; set; }
        public ICommand ReplaceCommand { get; set; }
        public ICommand ReplaceAllCommand { get; set; }
        public FindReplaceModel()
        {
            FindNextCommand = new RelayCommand((p) =>
            {
                FindText(false);
            }, p => Editor != null && !string.IsNullOrEmpty(TextToFind));

            FindPreviousCommand = new RelayCommand((p) =>
            {
                FindText(true);
            }, p => Editor != null && !string.IsNullOrEmpty(TextToFind));

            ReplaceCommand = new RelayCommand((p) =>
            {
                Replace();
            }, p => Editor != null && !string.IsNullOrEmpty(TextToFind));
            ReplaceAllCommand = new RelayCommand((p) =>
            {
                ReplaceAll();
            }, p => Editor != null && !string.IsNullOrEmpty(TextToFind));

        }

        /// <summary>
        /// Collects every match in the whole text, then keeps only those lying fully inside a
        /// multi-line selection, if there is one.
        /// </summary>
        void  ReplaceAll()
        {
            string text = Editor.Text;
            Regex r = GetRegEx(false);

            // if has selection check in range
            int rangeStart = 0;
            int rangeEnd = text.Length;

            if (Editor.SelectionLength > 0 && Editor.SelectedText.Contains("\n"))
            {
                rangeStart = Editor.SelectionStart;
                rangeEnd = Editor.SelectionStart + Editor.SelectionLength;
            }

            var matches = new List<System.Text.RegularExpressions.Match>();

            foreach (Match m in r.Matches(text))
            {
                if (m.Index >= rangeStart && m.Index + m.Length <= rangeEnd)
                    matches.Add(m);
            }
            // Descending order replaces later matches first, so earlier offsets stay valid.
            // Replacing "ab" with "xyz" at index 2 first would shift a match at index 10 to 11.
            matches.Sort((a, b)=>
            {
                return b.Index - a.Index;
            });

            // BeginChange and EndChange group all replacements into one undo step.
            Editor.BeginChange();
            foreach (var match in matches)
            {
                // The replacement is inserted literally, so "$1" in ReplacementText is not
                // expanded to a group.
                Editor.Document.Replace(match.Index, match.Length, ReplacementText ?? "");
            }
            Editor.EndChange();
        }

        /// <summary>
        /// Re-matches the marked text with the current options and replaces it only when the whole
        /// span matches. A marker left over from other options or edited text is skipped. Either
        /// way, it then moves on to the next match.
        /// </summary>
        void Replace()
        {
            Regex r = GetRegEx(false);
            if (CurrentSearchMarker != null)
            {
                string text = Editor.Text.Substring(CurrentSearchMarker.StartOffset, CurrentSearchMarker.Length);
                var m = r.Match(text);
                if (m.Success && m.Index == 0 && m.Length == text.Length)
                {
                    Editor.Document.Replace(CurrentSearchMarker.StartOffset, CurrentSearchMarker.Length, ReplacementText ?? "");
                }
            }
            FindText(false);
        }
        /// <summary>
        /// Narrows the search to a multi-line selection if there is one, then past the current
        /// marker. It moves that marker to the hit found and scrolls to it.
        /// </summary>
        void FindText(bool previous)
        {
            string text = Editor.Text;
            Regex r = GetRegEx(previous);

            // if has selection check in range
            int rangeStart = 0;
            int rangeEnd = text.Length;

            if (Editor.SelectionLength > 0 && Editor.SelectedText.Contains("\n"))
            {
                rangeStart = Editor.SelectionStart;
                rangeEnd = Editor.SelectionStart + Editor.SelectionLength;
            }

            if (CurrentSearchMarker != null)
            {
                if (previous)
                    rangeEnd = CurrentSearchMarker.StartOffset;
                else
                    rangeStart = CurrentSearchMarker.EndOffset;
            }

            // With no current hit, a forward search begins at the caret or selection start and not
            // at the document start.
            if (CurrentSearchMarker == null && !previous)
            {
                rangeStart = Editor.SelectionStart;
            }

            // With RightToLeft, the search walks back from rangeEnd within the same window.
            Match m = r.Match(text, rangeStart, rangeEnd - rangeStart);
            if (m.Success)
            {
                if (CurrentSearchMarker != null)
                {
                    MarkerService.Remove(CurrentSearchMarker);
                }
                CurrentSearchMarker = MarkerService.Create(m.Index, m.Length);
                CurrentSearchMarker.BackgroundColor = Colors.LightGray;
                CurrentSearchMarker.MarkerType = TextMarkerType.None;
                DocumentLine line = Editor.Document.GetLineByOffset(m.Index);
                if (line != null)
                {
                    // The column passed to ScrollTo is the match offset minus the line's start
                    // offset.
                    Editor.ScrollTo(line.LineNumber, m.Index - line.Offset);
                }
            }
            else
            {
                if (CurrentSearchMarker != null)
                {
                    MarkerService.Remove(CurrentSearchMarker);
                }
                // Clearing the cursor means the next forward search restarts from the caret.
                CurrentSearchMarker = null;
                Dialog.InfoFindReplace("Searched text not found");
            }
        }

        static FindReplaceModel _instance;
        /// <summary>
        /// Created on first access and shared from then on.
        /// </summary>
        public static FindReplaceModel Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new FindReplaceModel();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Selects the next match in the editor and scrolls to it, without using markers. Starting
        /// one past the selection start keeps it from finding the same hit again; with a hit
        /// selected at 5, the search begins at 6. If nothing is found, it wraps and searches from
        /// 0.
        /// </summary>
        public void FindNext(TextEditor textEditor)
        {
            Editor = textEditor;

            string text = Editor.Text;
            Regex r = this.GetRegEx(false);
            int index = textEditor.SelectionStart + 1;
            int rangeEnd = text.Length;

            foreach (int startPos in new int[] { index, 0 })
            {
                if (startPos < rangeEnd)
                {
                    var m = r.Match(text, startPos, rangeEnd - startPos);
                    if (m.Success)
                    {
                        Editor.Select(m.Index, m.Length);
                        DocumentLine line = Editor.Document.GetLineByOffset(m.Index);
                        if (line != null)
                        {
                            Editor.ScrollTo(line.LineNumber, m.Index - line.Offset);
                        }
                        return;
                    }

                }

            }
            Dialog.Info("Searched text not found");
        }

        /// <summary>
        /// Tag = this lets ClearHighlight remove only these yellow markers. CurrentSearchMarker is
        /// not tagged here, so it survives a redraw.
        /// </summary>
        public void HiglightSearchedText()
        {
            if (Editor != null && MarkerService != null)
            {
                ClearHighlight();
                if (!string.IsNullOrEmpty(TextToFind))
                {
                    
                    foreach (Match m in GetRegEx(false).Matches(Editor.Text))
                    {
                        var marker = MarkerService.Create(m.Index, m.Length);
                        marker.BackgroundColor = Colors.Yellow;
                        marker.MarkerType = TextMarkerType.None;
                        marker.Tag = this;
                    }
                }
            }
        }

        public void ClearHighlight()
        {
            if (MarkerService != null)
            {
                MarkerService.RemoveAll(m => m.Tag == this);
            }
        }

        /// <summary>
        /// Turns the current hit into a normal editor selection, so the found text stays selected
        /// after the search ends.
        /// </summary>
        public void ClosedSearch()
        {
            ClearHighlight();

            if (CurrentSearchMarker != null)
            {
                // select current search text range after work
                Editor.Select(CurrentSearchMarker.StartOffset, CurrentSearchMarker.Length);
                MarkerService.Remove(CurrentSearchMarker);
                CurrentSearchMarker = null;
            }

        }
    }
}
