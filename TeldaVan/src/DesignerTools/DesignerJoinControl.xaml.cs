/*
 * Reacts to the pointer on one reference view. Entering its ellipse asks the owning designer to
 * highlight this reference, and leaving passes null to clear the highlight. A preview mouse-down
 * forwards the click to the reference model.
 */
namespace TeldaVan.DesignerTools
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Threading;
    using TeldaVan.Core.DesignerTools;
    using GalaSoft.MvvmLight.Messaging;

    /// <summary>
    /// Логика взаимодействия для DesignerJoinControl.xaml
    /// </summary>
    public partial class DesignerJoinControl : UserControl
    {
        public DesignerJoinControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Cast of DataContext, which is null before a context is set.
        /// </summary>
        public DesignerReferenceBase Model
        {
            get { return (DesignerReferenceBase) DataContext; }
        }

        private void ellipseMouseLeave(object sender, MouseEventArgs e)
        {
            Model.DesignerBase.HightlightReference(null);
        }

        private void ellipseMouseEnter(object sender, MouseEventArgs e)
        {
            Model.DesignerBase.HightlightReference(Model);
        }

        private void referencePreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Model.OnClick();
        }
    }
}
