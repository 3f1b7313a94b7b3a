/*
 * Edits a time interval held by a TimeIntervalEditorModel in DataContext through a
 * predefined-interval list, two calendars and two time pickers. Control changes go into the model
 * through its setters. Reload copies model values back into the controls, either when called
 * directly or on a ReloadTimeIntervalDropDown message naming this window's model.
 */
namespace TeldaVan.Windows
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using TeldaVan.Themes;
    using TeldaVan.Core;
    using TeldaVan.Core.DialogModels;
    using GalaSoft.MvvmLight.Messaging;
    using TeldaVan.Core.Messages;

    /// <summary>
    /// Interaction logic for TimeIntervalPickerWindow.xaml
    /// </summary>
    public partial class TimeIntervalPickerWindow : WindowBase
    {
        public TimeIntervalPickerWindow()
        {
            InitializeComponent();

            Messenger.Default.Register<ReloadTimeIntervalDropDown>(this, HandleReload);
        }

        void HandleReload(ReloadTimeIntervalDropDown obj)
        {
            // Every registered window receives the message; only the one whose DataContext is that
            // model reloads.
            if (obj.Model != DataContext)
                return;

            Reload();
        }

        public void Reload()
        {
            var model = (TimeIntervalEditorModel)DataContext;

            // Each assignment may raise the control's change event, so the handlers below can
            // write the same values back into the model.
            lbxPredefined.SelectedIndex = model.SelectedIntervalTypeIndex;
            calendarFrom.SelectedDate = model.DateFrom;
            // DisplayDate moves the calendar page to the month of the date, not just the
            // selection.
            calendarFrom.DisplayDate = model.DateFrom;
            fromTime.Value = model.DateFrom;
            calendarTo.SelectedDate = model.DateTo;
            calendarTo.DisplayDate = model.DateTo;
            toTime.Value = model.DateTo;
        }

        void toDateChanged(object sender, SelectionChangedEventArgs e)
        {
            var model = (TimeIntervalEditorModel)DataContext;
            if (calendarTo.SelectedDate.HasValue)
            {
                model.SetDateTo(calendarTo.SelectedDate.Value);
            }
        }

        void fromDateChanged(object sender, SelectionChangedEventArgs e)
        {
            var model = (TimeIntervalEditorModel)DataContext;
            if (calendarFrom.SelectedDate.HasValue)
            {
                model.SetDateFrom(calendarFrom.SelectedDate.Value);
            }
        }

        void fromTimeChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var model = (TimeIntervalEditorModel)DataContext;
            // Skips a cleared picker and any change raised before a DataContext is set.
            if (fromTime.Value != null && model != null)
            {
                model.SetTimeFrom(fromTime.Value.Value);
            }
        }

        void toTimeChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var model = (TimeIntervalEditorModel)DataContext;
            if (toTime.Value != null && model != null)
            {
                model.SetTimeTo(toTime.Value.Value);
            }
        }

        void lbxChanged(object sender, SelectionChangedEventArgs e)
        {
            var model = (TimeIntervalEditorModel)DataContext;
            // With nothing selected the index is -1, and that value is passed on.
            model.SelectedIntervalTypeIndex = lbxPredefined.SelectedIndex;
        }

        void cancelClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        void okClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        // kvuli wpf bugu
        void calendarFromPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Only mouse-ups on parts inside the calendar, such as a day button, are handled; the
            // calendar itself is left alone.
            if (!e.OriginalSource.Equals(calendarFrom))
            {
                // Releasing capture frees the mouse after a date is picked. Because this runs
                // before the inner element sees its mouse-up, Click is raised on it by hand; a
                // source that is not a FrameworkElement gets none.
                Mouse.Capture(null);
                (e.OriginalSource as FrameworkElement)?.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            }
        }

        // kvuli wpf bugu
        void calendarToPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Same handling as for calendarFrom, applied to the end-date calendar.
            if (!e.OriginalSource.Equals(calendarTo))
            {
                Mouse.Capture(null);
                (e.OriginalSource as FrameworkElement)?.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            }
        }
    }
}
