/*
 * Shows a gray italic watermark in a ComboBox's background while its text is blank and it lacks
 * keyboard focus. Setting the attached WatermarkText hooks selection, focus, load, unload and
 * Text-change notifications, and each of them calls RefreshWatermarkText. That method switches
 * between a VisualBrush of the watermark and plain white. The Text observer is removed on Unloaded
 * and added again on Loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;

namespace TeldaVan.Behaviours
{
    public static class ComboBoxBehaviors
    {        
        /// <summary>
        /// Defaults to null; a null or empty watermark gives a plain white background.
        /// </summary>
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
        /// Handlers are attached once per ComboBox and the text observer is released while it is
        /// unloaded; it must only be applied to a ComboBox or the cast throws.
        /// </summary>
        public static void SetWatermarkText(DependencyObject obj, string value)
        {
            var combo = (ComboBox)obj;
            combo.SelectionChanged -= ComboSelectionChanged;
            combo.SelectionChanged += ComboSelectionChanged;
            combo.IsKeyboardFocusWithinChanged -= ComboFocusChanged;
            combo.IsKeyboardFocusWithinChanged += ComboFocusChanged;
            combo.Loaded -= ComboLoaded;
            combo.Loaded += ComboLoaded;
            combo.Unloaded -= ComboUnloaded;
            combo.Unloaded += ComboUnloaded;
            // ComboBox exposes no Text-changed event, so a property descriptor watches
            // TextProperty.
            DependencyPropertyDescriptor dpd = DependencyPropertyDescriptor.FromProperty(ComboBox.TextProperty, typeof(ComboBox));
            if (dpd != null)
            {
                dpd.RemoveValueChanged(combo, ComboTextChanged);
                dpd.AddValueChanged(combo, ComboTextChanged);
            }
            obj.SetValue(WatermarkTextProperty, value);
            RefreshWatermarkText(combo);
        }

        static void ComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshWatermarkText((ComboBox)sender);
        }

        static void ComboFocusChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            RefreshWatermarkText((ComboBox)sender);
        }

        /// <summary>
        /// Adds back the Text observer that Unloaded removed, so a ComboBox that leaves the visual
        /// tree and returns still refreshes.
        /// </summary>
        static void ComboLoaded(object sender, RoutedEventArgs e)
        {
            DependencyPropertyDescriptor dpd = DependencyPropertyDescriptor.FromProperty(ComboBox.TextProperty, typeof(ComboBox));
            if (dpd != null)
            {
                dpd.RemoveValueChanged(sender, ComboTextChanged);
                dpd.AddValueChanged(sender, ComboTextChanged);
            }
            RefreshWatermarkText((ComboBox)sender);
        }

        static void ComboUnloaded(object sender, RoutedEventArgs e)
        {
            DependencyPropertyDescriptor dpd = DependencyPropertyDescriptor.FromProperty(ComboBox.TextProperty, typeof(ComboBox));
            if (dpd != null)
            {
                dpd.RemoveValueChanged(sender, ComboTextChanged);
            }
        }

        static void ComboTextChanged(object sender, EventArgs e)
        {
            RefreshWatermarkText((ComboBox)sender);
        }
        
        /// <summary>
        /// Whitespace-only text counts as empty. Keyboard focus hides the watermark while the user
        /// types. The brush draws the text unstretched, vertically centred and 3 pixels from the
        /// left. The else branch overwrites any styled background with white.
        /// </summary>
        static void RefreshWatermarkText(ComboBox combo)
        {
            var watermark = GetWatermarkText(combo);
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
