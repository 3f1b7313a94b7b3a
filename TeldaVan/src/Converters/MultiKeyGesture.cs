using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace TeldaVan.Converters
{
    /// <summary>
    /// A chord of keys pressed one after another, e.g. Ctrl+K then C: the first key with the modifiers,
    /// the next ones with or without them, each within a short delay of the one before.
    /// </summary>
    public class MultiKeyGesture : InputGesture
    {
        private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(2);
        private readonly List<Key> _keys;
        private readonly ModifierKeys _modifiers;
        private int _index;
        private DateTime _lastKeyTime;

        public MultiKeyGesture(IEnumerable<Key> keys, ModifierKeys modifiers)
        {
            _keys = new List<Key>(keys);
            _modifiers = modifiers;
        }

        /// <summary>
        /// The binding that holds this gesture.
        /// </summary>
        public MultiKeyBinding Binding { get; set; }

        public override bool Matches(object targetElement, InputEventArgs inputEventArgs)
        {
            var args = inputEventArgs as KeyEventArgs;
            if (args == null || args.IsRepeat || !args.IsDown)
                return false;
            var key = args.Key == Key.System ? args.SystemKey : args.Key;
            // Pressing or holding a modifier doesn't break the chord.
            if (key == Key.LeftCtrl || key == Key.RightCtrl || key == Key.LeftShift || key == Key.RightShift
                || key == Key.LeftAlt || key == Key.RightAlt || key == Key.LWin || key == Key.RWin)
                return false;
            if (_index > 0 && DateTime.Now - _lastKeyTime > MaxDelay)
                _index = 0;
            if (key != _keys[_index] || (_index == 0 && Keyboard.Modifiers != _modifiers))
            {
                _index = 0;
                return false;
            }
            _lastKeyTime = DateTime.Now;
            _index++;
            if (_index < _keys.Count)
            {
                // A key inside the chord is taken, so it doesn't reach the editor as text.
                args.Handled = true;
                return false;
            }
            _index = 0;
            return true;
        }
    }
}
