/*
 * Code-behind for a process list: double-clicking the list asks the selected ProcessViewModel to
 * show its window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TeldaVan.Core.DialogModels;

namespace TeldaVan.Controls
{
    /// <summary>
    /// Логика взаимодействия для ProcessesControl.xaml
    /// </summary>
    public partial class ProcessesControl : UserControl
    {
        public ProcessesControl()
        {
            InitializeComponent();
        }

        void lsvProcess_dblClick(object sender, MouseButtonEventArgs e)
        {
            // The as-cast yields null when nothing is selected or the item is another type, and
            // the double-click is then ignored.
            ProcessViewModel i = lsvProcesses.SelectedItem as ProcessViewModel;
            if(i != null)
                i.ShowWindow();
        }
    }
}
