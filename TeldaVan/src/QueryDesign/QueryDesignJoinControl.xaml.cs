/*
 * Displays one join between query design tables, bound to a QueryDesignReference. Hovering over
 * the ellipse asks the parent to highlight this reference.
 */
namespace TeldaVan.QueryDesign
{
    using System.Windows;
    using System.Windows.Controls;
	using System.Windows.Input;
	using Core.DesignerTools;
	using Core.QueryDesign;

    /// <summary>
    /// Interaction logic for QueryDesignJoinControl.xaml
    /// </summary>
    public partial class QueryDesignJoinControl : UserControl
    {
        public QueryDesignJoinControl()
        {
            this.InitializeComponent();
        }

        public QueryDesignReference Model
        {
			get { return (QueryDesignReference) this.DataContext; }
        }

		private void ellipseMouseLeave(object sender, MouseEventArgs e)
		{
			// Passing null clears the highlight that ellipseMouseEnter set.
			Model.Parent.HightlightReference(null);
		}

		private void ellipseMouseEnter(object sender, MouseEventArgs e)
		{
			Model.Parent.HightlightReference(Model);
		}
    }
}
