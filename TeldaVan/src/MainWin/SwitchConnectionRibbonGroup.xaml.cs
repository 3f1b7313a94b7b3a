/*
 * Ribbon group box that loads its content from its XAML resource through a hand-written
 * InitializeComponent, where _contentLoaded makes repeated calls load the markup only once.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media.Animation;

namespace TeldaVan.MainWin
{
    /// <summary>
    /// Interaction logic for SwitchConnectionRibbonGroup.xaml
    /// </summary>
    public class SwitchConnectionRibbonGroup : Fluent.RibbonGroupBox
    {
        private bool _contentLoaded;

        public SwitchConnectionRibbonGroup()
        {
            InitializeComponent();
        }

        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;
            _contentLoaded = true;
            Uri resourceLocator = new Uri("/teldavan;component/mainwin/switchconnectionribbongroup.xaml", UriKind.Relative);
            Application.LoadComponent(this, resourceLocator);
        }
    }
}
