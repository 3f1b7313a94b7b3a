/*
 * Commits the pending edit in the parameters grid when an EndEditParameters message arrives whose
 * Model is the same object as this control's DataContext. Messages for other models are ignored.
 */
namespace TeldaVan.DesignerTools
{
    using System.Windows.Controls;
    using GalaSoft.MvvmLight.Messaging;
    using TeldaVan.Core.Messages;

    /// <summary>
    /// Interaction logic for DesignerParametersControl.xaml
    /// </summary>
    public partial class DesignerParametersControl : UserControl
    {
        public DesignerParametersControl()
        {
            InitializeComponent();
            Messenger.Default.Register<EndEditParameters>(this, HandleEndEditParameters);
        }

        private void HandleEndEditParameters(EndEditParameters obj)
        {
            if (obj.Model != DataContext)
            {
                return;
            }

            gridParams.CommitEdit();
        }
    }
}
