/*
 * Attached properties let XAML configure an AvalonEdit TextEditor: SyntaxFile loads an embedded
 * .xshd highlighting definition, and Highlighter hands the editor and a name to a shared
 * highlighter manager. DataGridCopyBehaviour takes over Copy for every DataGrid once Initialize
 * has run. The grid's own copy runs first, and its text formats lose their trailing line break.
 * Each selected cell's clipboard binding is then re-evaluated against its row item into a string
 * grid, which is stored under an extra clipboard format. A static flag set during the copy keeps
 * the nested built-in Copy from re-entering this handler.
 */
using DbGui.Core.Utility;
using TeldaVan.Core.Editors;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using System.Xml;
using DbShell.Driver.Common.Utility;
using TeldaVan.MainWin;
using System;
using System.Windows.Data;
using TeldaVan.Core.Utility;

namespace TeldaVan.Behaviours
{
	public class TextEditorBehaviour
	{
        public static DependencyProperty SyntaxFileProperty = DependencyProperty.RegisterAttached("SyntaxFile", typeof(string), typeof(TextEditorBehaviour), new FrameworkPropertyMetadata(null, OnSyntaxFileChanged));

        public static string GetSyntaxFile(DependencyObject target)
        {
            return (string)target.GetValue(SyntaxFileProperty);
        }

        public static void SetSyntaxFile(DependencyObject target, string value)
        {
            target.SetValue(SyntaxFileProperty, value);
        }

        private static void OnSyntaxFileChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            // The cast throws if the property is attached to anything other than a TextEditor.
            var txt = (TextEditor)target;
            var newValue = (string)e.NewValue;

            // A null value is ignored, so clearing the property keeps whatever highlighting was
            // loaded last.
            if (newValue != null)
            {
                // Resource name is built as "TeldaVan.Data." + value + ".xshd", so "Sql" loads
                // "TeldaVan.Data.Sql.xshd"; a missing resource throws.
                using (var xshd_stream = typeof(MainWindow).Assembly.GetManifestResourceStream("TeldaVan.Data." + newValue + ".xshd"))
                {
                    if (xshd_stream == null)
                        throw new InvalidOperationException("Could not find embedded resource");

                    using (XmlReader reader = new XmlTextReader(xshd_stream))
                    {
                        // Passing the shared HighlightingManager lets the definition resolve
                        // references to other registered highlightings.
                        var hl = HighlightingLoader.Load(reader, HighlightingManager.Instance);
                        txt.SyntaxHighlighting = hl;
                    }
                }
            }
        }

        public static DependencyProperty HighlighterProperty = DependencyProperty.RegisterAttached("Highlighter", typeof(string), typeof(TextEditorBehaviour), new FrameworkPropertyMetadata(null, OnHighlighterChanged));

        public static string GetHighlighter(DependencyObject target)
        {
            return (string)target.GetValue(HighlighterProperty);
        }

        public static void SetHighlighter(DependencyObject target, string value)
        {
            target.SetValue(HighlighterProperty, value);
        }

        private static void OnHighlighterChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            var txt = (TextEditor)target;
            var newValue = (string)e.NewValue;

            // As with SyntaxFile, a null value does not unregister the editor.
            if (newValue != null)
            {
                HighlighterManager.Instance.Register(txt, newValue);
            }
        }
    }

    public class DataGridCopyBehaviour : DataGrid
    {
        /// <summary>
        /// This flag is shared by all grids and is only true while OnExecutedCopyEx runs.
        /// </summary>
        static bool _executingCopy;

        /// <summary>
        /// DataGrid copy to clipboard with cell content (WPF) for .NET 4.0
        /// http://www.codeproject.com/KB/WPF/DataGridClipboardCopyPaste.aspx
        /// </summary>
        public static void Initialize()
        {
            // A class-level binding applies to every DataGrid instance, including ones already
            // created.
            CommandManager.RegisterClassCommandBinding(typeof(DataGrid), new CommandBinding(ApplicationCommands.Copy, OnExecutedCopyEx, OnCanExecuteCopyEx));
        }

        static void OnCanExecuteCopyEx(object sender, CanExecuteRoutedEventArgs e)
        {
            if (_executingCopy)
                return;

            e.CanExecute = true;
        }

        /// <summary>
        /// This is a throwaway target that gives a Binding somewhere to resolve, so EvalBinding can
        /// read its value in code.
        /// </summary>
        class DummyDO : DependencyObject
        {
            public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
              "Value", typeof(object), typeof(DummyDO), new UIPropertyMetadata(null));

            public object Value
            {
                get { return GetValue(ValueProperty); }
                set { SetValue(ValueProperty, value); }
            }
        }

        static void OnExecutedCopyEx(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                _executingCopy = true;

                var dataGridControl = (DataGrid)sender;
                ApplicationCommands.Copy.Execute(null, dataGridControl);

                var origText = Clipboard.GetDataObject();
                var newText = new DataObject();

                foreach (var f in origText.GetFormats())
                {
                    if (f.Equals(DataFormats.UnicodeText) || f.Equals(DataFormats.Text))
                    {
                        // The pattern removes only one CRLF at the very end, so "a\tb\r\n" becomes
                        // "a\tb".
                        newText.SetData(f, Regex.Replace((string)origText.GetData(f), "\r\n$", ""));
                    }
                    else
                    {
                        newText.SetData(f, origText.GetData(f));
                    }
                }

                //try to find something like {Binding Cells[2].Value}, where Value is a DataRowView
                //if column is bound to something else then this will fail, but that is OK
                var hasRowViews = false;
                var rows = new List<string[]>();

                // With cells selected at display indexes 2 to 4, minCi is 2 and len is 3. An empty
                // selection makes Min throw, and the clipboard then keeps only the grid's own
                // copy.
                var minCi = dataGridControl.SelectedCells.Min(c => c.Column.DisplayIndex);
                var len = dataGridControl.SelectedCells.Max(c => c.Column.DisplayIndex) - minCi + 1;

                var rowCount = 0;
                object iterRow = null;
                string[] iterCells = null;

                foreach (var ci in dataGridControl.SelectedCells)
                {
                    // A new row array starts whenever the item changes from the previous cell's
                    // item.
                    if (ci.Item != iterRow)
                    {
                        rowCount++;
                        iterCells = new string[len];
                        rows.Add(iterCells);
                    }
                    iterRow = ci.Item;

                    // A column whose clipboard binding is not a Binding throws here and ends the
                    // custom format for the whole copy.
                    var binding = (Binding)ci.Column.ClipboardContentBinding;

                    var path = new Binding
                    {
                        Source = ci.Item,
                        Path = new PropertyPath(string.Format("Cells[{0}].{1}", dataGridControl.Columns.IndexOf(ci.Column), binding.Path.Path))
                    };

                    // Continuing the example, a cell at display index 3 lands in slot 1.
                    // Unselected columns within the span stay null.
                    iterCells[ci.Column.DisplayIndex - minCi] = EvalBinding(path).SafeToString();
                }

                // The extra format is added only if at least one cell produced a value.
                if (rows.Any(r => r.Any(c => c != null)))
                {
                    var obj = new DataGridClipboardData 
                    { 
                        Data = rows.ToArray()
                    };

                    newText.SetData(DataGridClipboardData.Format.Name, obj);
                }

                Clipboard.SetDataObject(newText);
            }
            catch { }
            finally
            {
                _executingCopy = false;
            }
        }

        /// <summary>
        /// The binding resolves synchronously on SetBinding, so the value can be read straight
        /// back.
        /// </summary>
        static object EvalBinding(Binding b)
        {
            var dummy = new DummyDO();
            BindingOperations.SetBinding(dummy, DummyDO.ValueProperty, b);
            return dummy.Value;
        }
	}
}
