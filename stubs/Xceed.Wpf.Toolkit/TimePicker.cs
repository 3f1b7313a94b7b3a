// Stand-in for the Xceed WPF Toolkit's TimePicker: a text box editing the time of day of Value.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit
{
	public class TimePicker : TextBox
	{
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(DateTime?), typeof(TimePicker),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((TimePicker)d).OnValueChanged(e.OldValue, e.NewValue)));

		public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble,
			typeof(RoutedPropertyChangedEventHandler<object>), typeof(TimePicker));

		public DateTime? Value
		{
			get { return (DateTime?)GetValue(ValueProperty); }
			set { SetValue(ValueProperty, value); }
		}

		public event RoutedPropertyChangedEventHandler<object> ValueChanged
		{
			add { AddHandler(ValueChangedEvent, value); }
			remove { RemoveHandler(ValueChangedEvent, value); }
		}

		void OnValueChanged(object oldValue, object newValue)
		{
			ShowValue();
			RaiseEvent(new RoutedPropertyChangedEventArgs<object>(oldValue, newValue, ValueChangedEvent));
		}

		void ShowValue()
		{
			Text = Value.HasValue ? Value.Value.ToString("T", CultureInfo.CurrentCulture) : "";
		}

		/// <summary>
		/// Takes the typed time onto the date of the current value (today when there is none);
		/// text that is no time is put back to the current value.
		/// </summary>
		void Commit()
		{
			TimeSpan time;
			DateTime parsed;
			string text = Text.Trim();
			if (text.Length == 0)
				Value = null;
			else if (TimeSpan.TryParse(text, CultureInfo.CurrentCulture, out time) && time >= TimeSpan.Zero && time < TimeSpan.FromDays(1))
				Value = (Value ?? DateTime.Today).Date + time;
			else if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.NoCurrentDateDefault, out parsed))
				Value = (Value ?? DateTime.Today).Date + parsed.TimeOfDay;
			ShowValue();
		}

		protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnLostKeyboardFocus(e);
			Commit();
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
				Commit();
			base.OnKeyDown(e);
		}
	}
}
