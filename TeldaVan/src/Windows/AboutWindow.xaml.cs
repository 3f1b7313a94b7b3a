using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Messages;

namespace TeldaVan.Windows
{
    /// <summary>
    /// Version and licence box (AboutWindowViewModel); the start box when the licence asks for a
    /// choice. Closes when the model reports a licence change (CloseAboutBoxMessage).
    /// </summary>
    public partial class AboutWindow : Themes.WindowBase
    {
        public AboutWindow()
        {
            InitializeComponent();
            Messenger.Default.Register<CloseAboutBoxMessage>(this, msg => Close());
        }
    }
}
