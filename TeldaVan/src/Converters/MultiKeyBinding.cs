/*
 * An InputBinding that accepts only a MultiKeyGesture, which XAML can set from a string through
 * MultiKeyGestureConverter. The setter rejects any other gesture with an ArgumentException, and it
 * gives the gesture a back-reference to this binding before storing it.
 */
using System.ComponentModel;
using System.Windows.Input;

namespace TeldaVan.Converters
{
    public class MultiKeyBinding : InputBinding
    {
        [TypeConverter(typeof (MultiKeyGestureConverter))]
        public override InputGesture Gesture
        {
            get { return base.Gesture as MultiKeyGesture; }
            set
            {
                if (!(value is MultiKeyGesture))
                    throw new System.ArgumentException();

                ((MultiKeyGesture) value).Binding = this;
                base.Gesture = value;
            }
        }
    }
}
