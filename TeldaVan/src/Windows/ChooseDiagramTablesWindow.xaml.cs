/*
 * Lets the user move tables between an available list and a used list for a diagram, passing each
 * button click or double-click to the DiagramViewModel held in DataContext. The window closes
 * itself when the app-wide messenger broadcasts a close message for the same diagram model.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TeldaVan.Core.Diagrams;
using TeldaVan.Themes;
using DbShell.Driver.Common.Structure;
using GalaSoft.MvvmLight.Messaging;

namespace TeldaVan.Windows
{
    public partial class ChooseDiagramTablesWindow : WindowBase
    {
        public ChooseDiagramTablesWindow()
        {
            InitializeComponent();
            // Registers for close messages from any sender, and the handler then filters by
            // diagram.
            Messenger.Default.Register<CloseDiagramWindowMessage>(this, CloseWindow);
        }

        private void CloseWindow(CloseDiagramWindowMessage obj)
        {
            // This is a reference comparison with the current DataContext, so only the window
            // bound to that exact diagram closes.
            if (obj.Diagram == Model)
            {
                Close();
            }
        }

        /// <summary>
        /// Reads DataContext on each access, so it follows later DataContext changes; the cast
        /// throws if DataContext holds a different type.
        /// </summary>
        public DiagramViewModel Model { get { return (DiagramViewModel)DataContext; } }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            // LINQ Cast throws if a selected item is not a NameWithSchema; the second argument is
            // passed as null.
            Model.AddTables(lbxAvailable.SelectedItems.Cast<NameWithSchema>(),null);
        }

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            Model.RemoveTables(lbxUsed.SelectedItems.Cast<NameWithSchema>());
        }

        private void Button_Click_4(object sender, RoutedEventArgs e)
        {
            Model.AddAllTables();
        }

        private void Button_Click_5(object sender, RoutedEventArgs e)
        {
            Model.RemoveAllTables();
        }

        private void lbxAvailableDblClick(object sender, MouseButtonEventArgs e)
        {
            Model.AddTables(lbxAvailable.SelectedItems.Cast<NameWithSchema>(), null);
        }

        private void lbxUserDblClick(object sender, MouseButtonEventArgs e)
        {
            Model.RemoveTables(lbxUsed.SelectedItems.Cast<NameWithSchema>());
        }
    }
}
