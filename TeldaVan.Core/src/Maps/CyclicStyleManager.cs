/*
 * Hands out style values (colours, line styles, marker names) from fixed lists in rotation, and
 * remembers which value each key received so the same key always gets the same value.
 * CyclicStyleCollection holds one manager per style aspect. Foreground and background use separate
 * managers, so one key can get a different colour in each.
 */
using System.Collections.Generic;
using System.Linq;

namespace TeldaVan.Core.Maps
{
    public class CyclicStyleCollection
    {
        public CyclicStyleManager Foreground = CyclicStyleManager.CreateColors();
        public CyclicStyleManager Background = CyclicStyleManager.CreateColors();
        public CyclicStyleManager LineStyles = CyclicStyleManager.CreateLineStyles();
        public CyclicStyleManager MarkerTypes = CyclicStyleManager.CreateMarkerTypes();

    }

    public class CyclicStyleManager
    {
        private string[] _availableValues;
        Dictionary<string, string> _usedValues = new Dictionary<string, string>();

        public CyclicStyleManager(params string[] availableValues)
        {
            _availableValues = availableValues;
        }

        public static CyclicStyleManager CreateColors()
        {
            return new CyclicStyleManager(new[]{       
                "Blue","Green","Red","Yellow","Magenta",
                "Purple","Aqua","Azure","Fuchsia",
                "Lime","Cyan"             
            });
        }

        public static CyclicStyleManager CreateLineStyles()
        {
            return new CyclicStyleManager(new[]{ "solid", "dash", "dot", "dashdot"});
        }

        public static CyclicStyleManager CreateMarkerTypes()
        {
            // The list holds the MarkerType names in the enum's declaration order.
            return new CyclicStyleManager(
                typeof(MarkerType).GetEnumValues().Cast<MarkerType>().Select(x=>x.ToString()).ToArray()
                );
        }



        /// <summary>
        /// A new key gets the value at index (keys seen so far) modulo the list length. With the 11
        /// colours, the first key gets Blue and the twelfth new key wraps back to Blue. An empty
        /// list yields null and records nothing.
        /// </summary>
        public string GetValue(string key)
        {
            if (!_availableValues.Any())
                return null;
            string res;
            if (_usedValues.ContainsKey(key))
                res = _usedValues[key];
            else
            {
                res = _availableValues[_usedValues.Count % _availableValues.Length];
                _usedValues[key] = res;
            }
            return res;
        }

        /// <summary>
        /// Keys already assigned keep their old values; new keys index into the replacement list by
        /// the same count-based rule.
        /// </summary>
        public void ChangedValueList(params string[] items)
        {
            _availableValues = items;
        }
    }
}
