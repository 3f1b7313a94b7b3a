using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;

namespace TeldaVan.Behaviours
{
    /// <summary>
    /// Attached property that draws grey italic hint text in a ComboBox while it is empty and
    /// unfocused.
    /// </summary>
    public static class ComboBoxBehaviors
    {        
        public static readonly DependencyProperty WatermarkTextProperty =
            DependencyProperty.RegisterAttached(
                "WatermarkText",
                typeof(string),
                typeof(ComboBox),
                new PropertyMetadata(null));

        public static string GetWatermarkText(DependencyObject obj)
        {
            return (string)obj.GetValue(WatermarkTextProperty);
        }

        /// <summary>
        /// Handlers are added on every call and never removed, so setting the text again subscribes
        /// again; it must only be applied to a ComboBox or the cast throws.
        /// </summary>
        public static void SetWatermarkText(DependencyObject obj, string value)
        {
            var combo = (ComboBox)obj;
            combo.SelectionChanged += (sender, _) => RefreshWatermarkText((ComboBox)sender);
            combo.IsKeyboardFocusWithinChanged += (sender, _) => RefreshWatermarkText((ComboBox)sender);
            // ComboBox raises no event for Text changes, so the property descriptor is used to
            // observe them.
            DependencyPropertyDescriptor dpd = DependencyPropertyDescriptor.FromProperty(ComboBox.TextProperty, typeof(ComboBox));
            if (dpd != null)
            {
                dpd.AddValueChanged(combo, ComboTextChanged);
            }
            obj.SetValue(WatermarkTextProperty, value);
            RefreshWatermarkText(combo);
        }

        static void ComboTextChanged(object sender, EventArgs e)
        {
            RefreshWatermarkText((ComboBox)sender);
        }
        
        static void RefreshWatermarkText(ComboBox combo)
        {
            var watermark = GetWatermarkText(combo);
            // The hint is painted as the background brush, so any background set elsewhere is
            // replaced, here or with white.
            if (string.IsNullOrWhiteSpace(combo.Text) && !string.IsNullOrEmpty(watermark) && !combo.IsKeyboardFocusWithin)
            {
                var textBlock = new TextBlock
                {
                    FontStyle = FontStyles.Italic,
                    Text = watermark,
                    Foreground = Brushes.Gray
                };
                combo.Background = new VisualBrush(textBlock)
                {
                    Stretch = Stretch.None,
                    AlignmentX = AlignmentX.Left,
                    AlignmentY = AlignmentY.Center,
                    Transform = new TranslateTransform(3f, 0f)
                };
            }
            else
            {
                combo.Background = Brushes.White;
            }
        }
    }
}
