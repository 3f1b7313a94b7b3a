namespace TeldaVan.GridView
{
    using System.Windows.Controls;

    public partial class MasterDetailOverviewControl : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MasterDetailOverviewControl"/> class.
        /// </summary>
        public MasterDetailOverviewControl()
        {
            // Loads the search box and scroller declared in the XAML; they are null until this
            // runs.
            InitializeComponent();
        }
    }
}
