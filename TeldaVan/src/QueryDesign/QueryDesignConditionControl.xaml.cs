/*
 * Fills the drop-down menus of a query condition editor. Each menu handler takes the
 * QueryDesignCondition from DataContext and asks QueryDesignTool to fill the clicked button's menu
 * from the condition's Model. It passes a setter that writes the chosen text into the left, first
 * right or second right expression. A separate handler opens the buttonMenu resource beneath the
 * button.
 */
using TeldaVan.Core.QueryDesign;
using System;
using System.Windows;
using System.Windows.Controls;

namespace TeldaVan.QueryDesign
{
    /// <summary>
    /// Interaction logic for QueryDesignConditionControl.xaml
    /// </summary>
    public partial class QueryDesignConditionControl : UserControl
    {
        public QueryDesignConditionControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Expects DataContext to be a QueryDesignCondition, since the cast throws for any other
        /// type.
        /// </summary>
        private void FillTablesMenu(Button button, Action<string> setter)
        {
            QueryDesignCondition model = (QueryDesignCondition)DataContext;
            QueryDesignTool.FillTablesMenu(button, setter, model.Model);
        }

        private void leftOpened(object sender, RoutedEventArgs e)
        {
            QueryDesignCondition model = (QueryDesignCondition)DataContext;
            // The lambda captures this model, so a later pick writes to the condition that was
            // bound when the menu opened.
            FillTablesMenu(buttonLeft, x => model.LeftExpr = x);
        }

        private void buttonOpened(object sender, RoutedEventArgs e)
        {
            var m = (ContextMenu)Resources["buttonMenu"];
            m.PlacementTarget = button;
            m.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            m.IsOpen = true;
        }

        private void right1Opened(object sender, RoutedEventArgs e)
        {
            QueryDesignCondition model = (QueryDesignCondition)DataContext;
            FillTablesMenu(buttonRight1, x => model.RightExpr1 = x);
        }

        private void right2Opened(object sender, RoutedEventArgs e)
        {
            QueryDesignCondition model = (QueryDesignCondition)DataContext;
            FillTablesMenu(buttonRight2, x => model.RightExpr2 = x);
        }
    }
}
