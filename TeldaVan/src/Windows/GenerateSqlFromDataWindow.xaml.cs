/*
 * A window for generating SQL from data that closes when the app-wide messenger broadcasts
 * CloseGenerateSqFromData for the model bound as its DataContext.
 */
using System.Windows.Controls;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Messages;

namespace TeldaVan.Windows
{
    public partial class GenerateSqlFromDataWindow : Themes.WindowBase
    {
        public GenerateSqlFromDataWindow()
        {
            InitializeComponent();
            Messenger.Default.Register<CloseGenerateSqFromData>(this, HandleCloseGenerateSqFromData );
        }

        void HandleCloseGenerateSqFromData(CloseGenerateSqFromData obj)
        {
            // A reference comparison with DataContext, so messages for other models are ignored
            // and only the matching window closes.
            if (obj.Model != DataContext)
                return;
            Close();
        }
    }
}
