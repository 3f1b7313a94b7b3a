/*
 * Code-behind for an editor control that builds its XAML content and then passes the textEditor
 * element to InitializeEditor, inherited from XmlEditorControlBase.
 */
using System.Windows;
using System.Windows.Controls;
using TeldaVan.Core;
using TeldaVan.Core.Utility;
using GalaSoft.MvvmLight.Messaging;

namespace TeldaVan.Controls
{
    /// <summary>
    /// Логика взаимодействия для DbshControl.xaml
    /// </summary>
    public partial class DbshControl : XmlEditorControlBase
    {
        public DbshControl()
        {
            InitializeComponent();
            // textEditor is assigned only once InitializeComponent has loaded the XAML, so this
            // call must come after it.
            InitializeEditor(textEditor);
        }
    }
}
