/*
 * Binds Find, Search and Replace on a control to a shared find/replace window and model for one
 * editor. Search runs find-next directly. Find and Replace show the window on tab 0 or tab 1,
 * place it at the editor's top-right corner, focus and select the search box, then highlight the
 * matches.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TeldaVan.Core.Editors;
using TeldaVan.Windows;
using ICSharpCode.AvalonEdit;

namespace TeldaVan.Behaviours
{
    public static class FindDialogBehaviour
    {
        public static void InitializeFindBehaviour(
            Control form,
            TextEditor editor,
            ITextMarkerService markerService)
        {
            form.CommandBindings.Add(
                new CommandBinding(ApplicationCommands.Find, (s, e) => ShowAsFind(editor, markerService)));

            form.CommandBindings.Add(
                new CommandBinding(NavigationCommands.Search, (s, e) => FindNext(editor, markerService)));

            form.CommandBindings.Add(
                new CommandBinding(ApplicationCommands.Replace, (s, e) => ShowAsReplace(editor, markerService)));
        }

        private static void FindNext(TextEditor editor, ITextMarkerService markerService)
        {
            FindReplaceModel.Instance.FindNext(editor);
        }

        private static void ShowFindWindow(int tabIndex, TextEditor editor, ITextMarkerService markerService)
        {
            var dlg = FindReplaceWindow.GetInstance(editor, markerService);
            dlg.tabMain.SelectedIndex = tabIndex;
            dlg.Show();
            dlg.Activate();
            // Subtracting the dialog width lines up its right edge with the editor's. For example,
            // an 800-wide editor and a 300-wide dialog give x 500, which is then converted to
            // screen coordinates.
            var mousePos = editor.PointToScreen(new Point((int)(editor.ActualWidth - dlg.Width), 0));
            dlg.Left = mousePos.X;
            dlg.Top = mousePos.Y;
            if (tabIndex == 0)
            {
                dlg.txtFind.Focus();
                dlg.txtFind.SelectAll();
            }
            if (tabIndex == 1)
            {
                dlg.txtFind2.Focus();
                dlg.txtFind2.SelectAll();
            }
            // Runs after the window is shown and focused, so matches are highlighted as it opens.
            FindReplaceModel.Instance.HiglightSearchedText();
        }

        private static void ShowAsFind(TextEditor editor, ITextMarkerService markerService)
        {
            ShowFindWindow(0, editor, markerService);
        }

        public static void ShowAsReplace(TextEditor editor, ITextMarkerService markerService)
        {
            ShowFindWindow(1, editor, markerService);
        }
    }
}
