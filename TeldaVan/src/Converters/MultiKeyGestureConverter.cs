/*
 * Turns strings such as "ctrl+Z,Y" into a MultiKeyGesture. The modifiers and the first key come
 * before the first comma, and each later comma-separated part adds another key. Every part is
 * parsed by WPF's KeyConverter and ModifierKeysConverter.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;

namespace TeldaVan.Converters
{
    public class MultiKeyGestureConverter : TypeConverter
    {
        readonly KeyConverter _keyConverter;
        readonly ModifierKeysConverter _modifierKeysConverter;

        public MultiKeyGestureConverter()
        {
            _keyConverter = new KeyConverter();
            _modifierKeysConverter = new ModifierKeysConverter();
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, System.Type sourceType)
        {
            return sourceType == typeof (string);
        }

        /// <summary>
        /// Only the first comma segment is split on '+'. For example, "ctrl+Z,Y" yields modifier
        /// Control and keys [Z, Y]. A first segment without '+' makes secondSplit[1] throw, and a
        /// non-string value becomes null before Split.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            // format is modifiers+key,keys: ctrl+Z,Y for example
            var firstSplit = (value as string).Split(',');
            var secondSplit = firstSplit[0].Split('+');

            var modifier = (ModifierKeys)_modifierKeysConverter.ConvertFrom(secondSplit[0]);
            var keys = new List<Key> { (Key)_keyConverter.ConvertFrom(secondSplit[1]) };
            // Starts at 1 because the first key has already been taken from firstSplit[0].
            for (int i = 1; i < firstSplit.Length; i++)
            {
                keys.Add((Key)_keyConverter.ConvertFrom(firstSplit[i]));
            }

            return new MultiKeyGesture(keys, modifier);
        }
    }
}
