using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;

namespace TeldaVan.Controls
{
    /// <summary>
    /// Button that opens DropDownContent in a popup below itself (the time interval picker). The
    /// popup closes on a click outside it, unless PreventedClose was stamped just before: controls
    /// inside the popup that capture the mouse (calendars) would otherwise close it.
    /// </summary>
    public class PopupButton : ToggleButton
    {
        public static readonly DependencyProperty DropDownContentProperty = DependencyProperty.Register("DropDownContent",
            typeof(object), typeof(PopupButton), new PropertyMetadata(null));

        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register("IsOpen", typeof(bool),
            typeof(PopupButton), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsOpenChanged));

        public static readonly RoutedEvent OpenedEvent = EventManager.RegisterRoutedEvent("Opened", RoutingStrategy.Bubble,
            typeof(RoutedEventHandler), typeof(PopupButton));

        public static readonly RoutedEvent ClosedEvent = EventManager.RegisterRoutedEvent("Closed", RoutingStrategy.Bubble,
            typeof(RoutedEventHandler), typeof(PopupButton));

        private readonly Popup _popup;

        public PopupButton()
        {
            var presenter = new ContentPresenter();
            presenter.SetBinding(ContentPresenter.ContentProperty, new Binding("DropDownContent") { Source = this });
            _popup = new Popup { PlacementTarget = this, Placement = PlacementMode.Bottom, StaysOpen = false, Child = presenter };
            _popup.SetBinding(Popup.IsOpenProperty, new Binding("IsOpen") { Source = this, Mode = BindingMode.TwoWay });
            // As a logical child the popup content inherits this button's DataContext.
            AddLogicalChild(_popup);
        }

        public object DropDownContent
        {
            get { return GetValue(DropDownContentProperty); }
            set { SetValue(DropDownContentProperty, value); }
        }

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }

        /// <summary>
        /// Time of the last click that must not close the popup; a close within half a second of it
        /// is undone.
        /// </summary>
        public DateTime PreventedClose { get; set; }

        public event RoutedEventHandler Opened
        {
            add { AddHandler(OpenedEvent, value); }
            remove { RemoveHandler(OpenedEvent, value); }
        }

        public event RoutedEventHandler Closed
        {
            add { AddHandler(ClosedEvent, value); }
            remove { RemoveHandler(ClosedEvent, value); }
        }

        protected override void OnClick()
        {
            IsOpen = !IsOpen;
        }

        private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var button = (PopupButton)d;
            var open = (bool)e.NewValue;
            if (!open && (DateTime.Now - button.PreventedClose).TotalMilliseconds < 500)
            {
                button.PreventedClose = DateTime.MinValue;
                button.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => button.IsOpen = true));
                return;
            }
            button.IsChecked = open;
            button.RaiseEvent(new RoutedEventArgs(open ? OpenedEvent : ClosedEvent, button));
        }
    }
}
