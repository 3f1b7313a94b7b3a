/*
 * Code-behind for a drop-down that edits a time interval held in a TimeIntervalEditorModel
 * DataContext. Changes in the preset list, the two calendars and the two time pickers are pushed
 * into the model through its setters, while Reload copies the model's values back into those
 * controls. Close and reload requests arrive through the MVVM Light messenger and are ignored
 * unless they carry this control's own model, so several pickers can share one messenger. Mouse
 * handlers stamp a close-prevention time for calendar clicks and release mouse capture held inside
 * the calendars.
 */
using TeldaVan.Core;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TeldaVan.Core.DialogModels;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Messages;
using TeldaVan.Core.Utility;

namespace TeldaVan.Controls
{
    /// <summary>
    /// Логика взаимодействия для TimeIntervalPickerControl.xaml
    /// </summary>
    public partial class TimeIntervalPickerControl : UserControl
    {
        public TimeIntervalPickerControl()
        {
            InitializeComponent();

            Messenger.Default.Register<CloseTimeIntervalDropDown>(this, HandleClose);
            Messenger.Default.Register<ReloadTimeIntervalDropDown>(this, HandleReload);
        }

        private void HandleReload(ReloadTimeIntervalDropDown obj)
        {
            // Reference comparison: only the picker bound to the message's model instance reloads.
            if (obj.Model != DataContext) return;

            Reload();
        }

        public void Reload()
        {
            // The cast assumes DataContext is a TimeIntervalEditorModel. Each date sets both the
            // calendar's selection and its displayed month, so a DateFrom in March makes
            // calendarFrom show March.
            var d = (TimeIntervalEditorModel)DataContext;
            lbxPredefined.SelectedIndex = d.SelectedIntervalTypeIndex;
            calendarFrom.SelectedDate = d.DateFrom;
            calendarFrom.DisplayDate = d.DateFrom;
            fromTime.Value = d.DateFrom;
            calendarTo.SelectedDate = d.DateTo;
            calendarTo.DisplayDate = d.DateTo;
            toTime.Value = d.DateTo;
        }

        private void HandleClose(CloseTimeIntervalDropDown obj)
        {
            // Only the drop-down of the matching model closes.
            if (obj.Model != DataContext) return;

            dropDown.IsOpen = false;
        }

        private void dropDownClosed(object sender, RoutedEventArgs e)
        {
            ((TimeIntervalEditorModel)DataContext).Closed();
        }

        private void previewMouseDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject d = e.OriginalSource as DependencyObject;
            // A click inside either calendar stores the current time in PreventedClose; clicks
            // elsewhere leave it unchanged.
            if (d.HasParent(calendarFrom) || d.HasParent(calendarTo))
            {
                dropDown.PreventedClose = DateTime.Now;
            }
        }

        private void toDateChanged(object sender, SelectionChangedEventArgs e)
        {
            var d = (TimeIntervalEditorModel)DataContext;
            // When the selection is cleared there is no value, so nothing reaches the model and it
            // keeps the previous end date.
            if (calendarTo.SelectedDate.HasValue)
            {
                d.SetDateTo(calendarTo.SelectedDate.Value);
            }
        }

        private void fromDateChanged(object sender, SelectionChangedEventArgs e)
        {
            var d = (TimeIntervalEditorModel)DataContext;
            // As with the end date, a cleared start selection is not passed on.
            if (calendarFrom.SelectedDate.HasValue)
            {
                d.SetDateFrom(calendarFrom.SelectedDate.Value);
            }
        }

        private void fromTimeChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var d = (TimeIntervalEditorModel)DataContext;
            // A cleared time picker is ignored in the same way, leaving the model's time
            // unchanged.
            if (fromTime.Value.HasValue)
            {
                d.SetTimeFrom(fromTime.Value.Value);
            }
        }

        private void toTimeChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var d = (TimeIntervalEditorModel)DataContext;
            if (toTime.Value.HasValue)
            {
                d.SetTimeTo(toTime.Value.Value);
            }
        }

        private void dropDownOpened(object sender, RoutedEventArgs e)
        {
            ((TimeIntervalEditorModel)DataContext).Opened();
        }

        private void lbxChanged(object sender, SelectionChangedEventArgs e)
        {
            ((TimeIntervalEditorModel)DataContext).SelectedIntervalTypeIndex = lbxPredefined.SelectedIndex;
        }

        // fix for dirty wpf-calendar
        private void calendarFromPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // When the mouse-up comes from an element inside the calendar rather than from the
            // calendar itself, mouse capture is released and a ButtonBase click is raised directly
            // on that element.
            if (!e.OriginalSource.Equals(calendarFrom))
            {
                Mouse.Capture(null);
                var elt = e.OriginalSource as FrameworkElement;
                // A source that is not a FrameworkElement only has capture released; no click is
                // raised.
                if (elt != null)
                    elt.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            }
        }

        private void calendarToPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Same handling as calendarFromPreviewMouseUp, for the end-date calendar.
            if (!e.OriginalSource.Equals(calendarTo))
            {
                Mouse.Capture(null);
                var elt = e.OriginalSource as FrameworkElement;
                if (elt != null)
                    elt.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            }
        }
    }
}
