/*
 * Adds SQL code completion to an AvalonEdit text editor. Every change to the document text starts
 * a background analysis that turns the text into tokens, parses it and binds it to the database
 * model. The analyser from the last successful analysis is kept, and ShowCompletion builds a
 * provider from it at the caret to fill a completion window. Typed characters drive the window: a
 * dot, a space or '@' ask for completion, and a letter opens a "weak" window that closes again on
 * a non-identifier character or when the selection moves back to where it opened. Commit
 * characters insert the selected item. Settings and a licence feature check are tested each time a
 * window is about to open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.Editors;
using TeldaVan.Core.Project;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using TeldaVan.Core.Settings;

namespace TeldaVan.Behaviours
{
    public class CodeCompletionBehaviour
    {
        /// <summary>
        /// Copy of the document text taken on the UI thread before each background analysis. After
        /// the analysis it is compared with the live text to decide whether to analyse again.
        /// </summary>
        private string _lastText;

        public enum CompletionReason
        {
            ExplicitCommand,
            SpaceAfterKeyword,
            Typing,
            DotPressed,
        }

        /// <summary>
        /// Static, so it is shared by every instance. A resize of any completion window updates it,
        /// and later windows open at that width.
        /// </summary>
        private static double _completionWindowWidth = 200;

        /// <summary>
        /// Text of the last analysis that parsed and bound. Identical text is not analysed again.
        /// </summary>
        private string _lastAnalysedText;
        /// <summary>
        /// Null until the first successful analysis. It is replaced only on success, so text that
        /// fails to parse keeps the previous analysis for completion.
        /// </summary>
        private SqlEditorAnalyser _analyser;
        private ICSharpCode.AvalonEdit.TextEditor _editor;
        /// <summary>
        /// Null while no window is open; the window's Closed handler resets it.
        /// </summary>
        private CompletionWindow _completionWindow;
        private bool _analysing = false;
        private TextDocument _document;
        /// <summary>
        /// True for a window opened by typing a letter rather than by an explicit trigger. Such
        /// windows close on characters that cannot continue an identifier.
        /// </summary>
        private bool _isWeakShown;
        /// <summary>
        /// Selection start recorded just before the triggering letter is inserted.
        /// </summary>
        private int? _weakStart;
        /// <summary>
        /// Chosen on the UI thread in InvalidateCompletion and read later by the background
        /// analysis.
        /// </summary>
        private DatabaseConnection _editorConnection;

        /// <summary>
        /// Private, so Attach is the way to create one. The final call hooks the document the
        /// editor already holds, because DocumentChanged only fires on later replacements.
        /// </summary>
        private CodeCompletionBehaviour(ICSharpCode.AvalonEdit.TextEditor editor)
        {
            _editor = editor;
            editor.TextArea.TextEntering += textEditor_TextArea_TextEntering;
            editor.TextArea.TextEntered += textEditor_TextArea_TextEntered;
            editor.TextArea.SelectionChanged += TextArea_SelectionChanged;
            editor.KeyDown += textEditor_KeyDown;
            editor.DocumentChanged += editor_DocumentChanged;
            editor_DocumentChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Unhooks the old document first, so a replaced document no longer starts analyses.
        /// </summary>
        void editor_DocumentChanged(object sender, EventArgs e)
        {
            if (_document != null)
            {
                _document.TextChanged -= Document_TextChanged;
            }

            _document = _editor.Document;

            if (_document != null)
            {
                _document.TextChanged += Document_TextChanged;
            }
        }

        public static CodeCompletionBehaviour Attach(ICSharpCode.AvalonEdit.TextEditor editor)
        {
            return new CodeCompletionBehaviour(editor);
        }

        void Document_TextChanged(object sender, EventArgs e)
        {
            InvalidateCompletion();
        }

        async void InvalidateCompletion()
        {
            // Skips a new analysis while one is flagged as running; the running one analyses again
            // when the text changed meanwhile. The flag is cleared in the finally block, so an
            // exception in the analysis cannot leave completion stuck.
            if (_analysing)
                return;

            // Uses the view model's related connection. If the DataContext is not a
            // DocumentViewModel, or it has no connection, the global current connection is used
            // instead.
            DocumentViewModel d = _editor.DataContext as DocumentViewModel;
            _editorConnection = ((d == null || d.RelatedConnection == null) ? null : d.RelatedConnection.DbConn) ?? DatabaseConnection.Current;

            try
            {
                _analysing = true;
                do
                {
                    // The await resumes on the UI dispatcher, so the document text is read on the
                    // UI thread both here and in the loop condition.
                    _lastText = _editor.Document.Text;
                    await Task.Run(() => AnalyseLastText());
                }
                while (_lastText != _editor.Document.Text);
            }
            finally
            {
                _analysing = false;
            }
        }

        /// <summary>
        /// A new provider on each call, built over whatever analyser is current; before the first
        /// successful analysis that analyser is null.
        /// </summary>
        private CodeCompletionProvider CreateProvider()
        {
            return new CodeCompletionProvider(_analyser, _editor.TextArea);
        }

        /// <summary>
        /// Runs after the character is inserted. '@' uses the SpaceAfterKeyword reason, so it obeys
        /// OpenAfterKeyword and needs a keyword-specific list. Any other character closes a weak
        /// window whose list has no selected item.
        /// </summary>
        void textEditor_TextArea_TextEntered(object sender, TextCompositionEventArgs e)
        {
            if (e.Text == ".")
            {
                ShowCompletion(CompletionReason.DotPressed);
            }
            else if (e.Text == " ")
            {
                ShowCompletion(CompletionReason.SpaceAfterKeyword);
            }
            else if (e.Text == "@")
            {
                ShowCompletion(CompletionReason.SpaceAfterKeyword);
            }
            else if (_completionWindow != null && _completionWindow.CompletionList != null && _completionWindow.CompletionList.SelectedItem == null && _isWeakShown)
            {
                _completionWindow.Close();
            }
        }

        /// <summary>
        /// Closes a weak window once the selection reaches or passes before the point where typing
        /// began, for example after backspacing over the first letter.
        /// </summary>
        void TextArea_SelectionChanged(object sender, EventArgs e)
        {
            if (_isWeakShown && _weakStart != null && _editor != null)
            {
                if (_editor.SelectionStart <= _weakStart && _completionWindow != null)
                {
                    _completionWindow.Close();
                }
            }
        }

        public void ShowCompletion(CompletionReason reason)
        {
            // ExplicitCommand has no case in the switch below, so only the licence check and
            // DisableCompletion can stop it.
            if (!Licensing.HasFeature("code_completion"))
                return;

            CompletionSettings completionSettings = CompletionSettings.Default;
            if (completionSettings.DisableCompletion)
                return;

            switch (reason)
            {
                case CompletionReason.DotPressed:
                    if (!completionSettings.OpenAfterDot)
                        return;
                    break;
                case CompletionReason.SpaceAfterKeyword:
                    if (!completionSettings.OpenAfterKeyword)
                        return;
                    break;
                case CompletionReason.Typing:
                    if (!completionSettings.OpenWhenTyping)
                        return;
                    break;
            }

            CodeCompletionProvider provider = CreateProvider();
            if (provider == null)
                return;

            // contextual means a keyword-specific list was produced, so the general table/column
            // data is not added. The first keyword that matches wins.
            bool contextual = false;
            bool autoCompleteKeywords = true;
            if (provider.IsKeywordContext("join"))
            {
                provider.GenerateCompletionJoins();
                contextual = true;
            }
            else if (provider.IsKeywordContext("from") || provider.IsKeywordContext("update"))
            {
                provider.GenerateTables();
                contextual = true;
                // After FROM or UPDATE with the space trigger, keywords are left out, so only
                // tables are listed.
                autoCompleteKeywords = false;
            }
            else if (provider.IsKeywordContext("by"))
            {
                provider.GenerateColums(true);
                contextual = true;
            }
            else if (provider.IsKeywordContext("set"))
            {
                provider.GenerateColums(false);
                contextual = true;
            }
            else if (provider.IsKeywordContext("on"))
            {
                provider.GenerateCompletionJoinCondition();
                contextual = true;
            }
            else if (provider.IsKeywordContext("execute") || provider.IsKeywordContext("exec"))
            {
                provider.GenerateCompletionProcedures();
                contextual = true;
            }
            else if (provider.IsBeforeCursor("@@"))
            {
                provider.GenerateSystemVariables();
                contextual = true;
            }
            // void name
            else if (provider.IsBeforeCursorAndIdent("@"))
            {
                // An identifier after a single '@' never shows a list, whatever the reason.
                return;
            }

            // A space only opens a window after one of the keywords above. For example, a space
            // after "from" lists tables, while a space after a keyword not checked above stops
            // here.
            if (reason == CompletionReason.SpaceAfterKeyword && !contextual)
            {
                return;
            }

            // A window opened by typing stays shut where a new object name is being written, and
            // inside strings, line comments and numbers.
            if (reason == CompletionReason.Typing)
            {
                // vypinaci podminka pro tabulky
                if (provider.IsAfterKeywordContext("create","table"))
                {
                    return;
                }

                // vypinaci podminka pro indexy
                if (provider.IsAfterKeywordContext("create", "index"))
                {
                    return;
                }

                // vypinaci podminka pro pohledy
                if (provider.IsAfterKeywordContext("create", "view"))
                {
                    return;
                }

                // vypinaci podminka pro proceduru
                if (provider.IsAfterKeywordContext("create", "procedure"))
                {
                    return;
                }

                // vypinaci podminka pro funkci
                if (provider.IsAfterKeywordContext("create", "function"))
                {
                    return;
                }

                // vypinaci podminka pro sloupce
                if (provider.IsAfterKeywordContext("add", "column"))
                {
                    return;
                }

                // vypinaci podminka pro omezeni
                if (provider.IsAfterKeywordContext("add", "constraint"))
                {
                    return;
                }

                // retezce okno nezobrazuje pri psani
                if (provider.IsInString())
                {
                    return;
                }

                // komentare okno nezobrazuje pri psani
                if (provider.IsInLineComment())
                {
                    return;
                }

                // cisla okno nezobrazuje pri psani
                if (provider.IsInNumber())
                {
                    return;
                }
            }

            // In a dot context only the generated data is shown; keywords are not added.
            bool isDotContext = provider.IsDotContext();
            if (!contextual)
            {
                provider.GenerateTableOrColumnData();
            }
            if (!isDotContext)
            {
                // For example, the explicit command after "from" lists tables plus keywords,
                // whereas a space after "from" lists tables only.
                if (autoCompleteKeywords || reason != CompletionReason.SpaceAfterKeyword)
                    provider.GenerateKeywords();
            }

            // An empty list opens no window; the weak flags set by the caller stay until the next
            // window closes.
            if (provider.CompletionData.Count == 0)
            {
                return;
            }

            _completionWindow = new CompletionWindow(_editor.TextArea);
            _completionWindow.Width = _completionWindowWidth;
            _completionWindow.SizeChanged += new SizeChangedEventHandler(_completionWindow_SizeChanged);

            IList<ICompletionData> data = _completionWindow.CompletionList.CompletionData;

            foreach (var item in provider.CompletionData)
            {
                data.Add(item);
            }

            // Moves the start back over the prefix already typed, so that inserting replaces it.
            // For example, with the caret at 20 and "cust" typed, the start is 16 and the item
            // matching "cust" is preselected.
            if (provider.PartialName != null)
            {
                _completionWindow.StartOffset = _editor.CaretOffset - provider.PartialName.Length;
                _completionWindow.CompletionList.SelectItem(provider.PartialName);
            }
            _completionWindow.Show();


            // Resetting the weak state here lets the next letter typed open a new window.
            _completionWindow.Closed += delegate
            {
                _completionWindow = null;
                _isWeakShown = false;
                _weakStart = null;
            };
        }

        void _completionWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            CompletionWindow win = (CompletionWindow)sender;
            _completionWindowWidth = win.Width;
        }

        /// <summary>
        /// A space is governed only by CommitBySpace, even if it also appears in CommitCharacters.
        /// </summary>
        private bool CommitAfter(char ch)
        {
            CompletionSettings completionSettings = CompletionSettings.Default;

            if (ch == ' ')
                return completionSettings.CommitBySpace;

            if (completionSettings.CommitCharacters != null && completionSettings.CommitCharacters.Contains(ch))
                return true;

            return false;
        }

        /// <summary>
        /// Runs before the character is inserted. A commit happens only for a non-weak selected
        /// item whose insert text starts with the partly written word, ignoring case. For example,
        /// "cu" commits "Customers" but not "Orders"; an empty partial word commits nothing.
        /// </summary>
        void textEditor_TextArea_TextEntering(object sender, TextCompositionEventArgs e)
        {
            if (e.Text.Length > 0 && _completionWindow != null)
            {
                CompletionData cd = (CompletionData)_completionWindow.CompletionList.SelectedItem;
                if (cd != null && !cd.WeakCompletion && CommitAfter(e.Text[0]))
                {
                    // Whenever a commit character is typed while the completion window is open,
                    // insert the currently selected element.
                    string partialWord = CreateProvider().FindPartiallyWrittenName();
                    if (string.IsNullOrEmpty(partialWord) == false)
                    {
                        if (cd.Insert.StartsWith(partialWord, StringComparison.InvariantCultureIgnoreCase))
                        {
                            _completionWindow.CompletionList.RequestInsertion(e);
                        }
                    }
                }
            }
            // Do not set e.Handled=true.
            // We still want to insert the character that was typed.

            if (e.Text.Length > 0 && char.IsLetter(e.Text[0]) && _completionWindow == null)
            {
                _weakStart = _editor.SelectionStart;
                _isWeakShown = true;
                ShowCompletion(CompletionReason.Typing);
            }

            // Runs after the block above, but a letter never matches this test, so a window just
            // opened by a letter stays open.
            if (e.Text.Length > 0 && _completionWindow != null && !char.IsLetterOrDigit(e.Text[0]) && e.Text[0] != '_' && _isWeakShown)
            {
                _completionWindow.Close();
            }
        }

        void textEditor_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
        }

        /// <summary>
        /// True once any analysis has parsed and bound.
        /// </summary>
        public bool CompletationEnabled
        {
            get
            {
                return _analyser != null;
            }
        }

        /// <summary>
        /// Runs on a worker thread. A failure in parsing or binding leaves both _lastAnalysedText
        /// and _analyser unchanged, so the same text is tried again on the next call.
        /// </summary>
        private void AnalyseLastText()
        {
            if (_lastAnalysedText == _lastText)
            {
                return;
            }

            string text = _lastText;
            var parser = DatabaseConnection.CurrentFactory.CreateParsingService();
            var tokens = parser.GetAntlrTokenStream(new StringReader(text));
            var analyser = new SqlEditorAnalyser(tokens, DatabaseConnection.CurrentFactory, _editorConnection);

            if (tokens == null)
            {
                return;
            }

            if (!analyser.ParseInput())
            {
                return;
            }

            if (!analyser.BindToModel())
            {
                return;
            }

            _lastAnalysedText = text;
            _analyser = analyser;
        }
    }
}
