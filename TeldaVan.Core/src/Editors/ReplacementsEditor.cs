/*
 * Shows a string dictionary as an observable list of name/value items and writes every change back
 * into that same dictionary. Changing an item's Name or Value, or adding, removing or replacing
 * items, rebuilds the dictionary from the list through SaveChanges.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace TeldaVan.Core.Editors
{
    /// <summary>
    /// Editor
    /// </summary>
    public class ReplacementsEditor : ObservableCollection<ReplacementsEditor.ReplacementItem>
    {
        /// <summary>
        /// Item
        /// </summary>
        public class ReplacementItem
        {
            /// <summary>
            /// Editors
            /// </summary>
            internal ReplacementsEditor _editor;
            public ReplacementItem()
            {
            }
            public ReplacementItem(ReplacementsEditor editor,string name,string value)
            {
                _editor = editor;
                _name = name;
                _value = value;
            }

            string _name;
            /// <summary>
            /// Item name
            /// </summary>
            public string Name { get { return _name; } set
                {
                    _name = value;
                    // Requires _editor to be set, either by the three-argument constructor or by
                    // adding the item to the collection after construction.
                    _editor.SaveChanges();
                } }
            string _value;
            /// <summary>
            /// Item value
            /// </summary>
            public string Value { get { return _value; } set
                {
                    _value = value;
                    _editor.SaveChanges();
                } }
        }

        Dictionary<string, string> _dct;
        /// <summary>
        /// Constructor
        /// </summary>
        public ReplacementsEditor(Dictionary<string, string> dct)
        {
            _dct = dct;
            foreach (var kv in _dct)
            {
                Add(new ReplacementItem(this, kv.Key, kv.Value));
            }

            // Before this flag is set, OnCollectionChanged skips saving. Saving inside the loop
            // above would clear _dct while it is being enumerated.
            _created = true;
        }
        /// <summary>
        /// Flags the item is created
        /// </summary>
        bool _created;
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnCollectionChanged(e);
            if (!_created) {
                return;
            }
            if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace)
            {
                foreach (ReplacementItem item in e.NewItems) {
                    // Items made with the parameterless constructor get their owner here, so later
                    // edits to them are saved.
                    item._editor = this;
                }
            }
            SaveChanges();
        }

        /// <summary>
        /// Save changes
        /// </summary>
        void SaveChanges()
        {
            // The dictionary is rebuilt from scratch. Items with null or empty names are left out,
            // and for duplicate names the later item wins, so [a=1, a=2] gives {a:2}.
            _dct.Clear();

            foreach (var item in this)
            {
                if (!string.IsNullOrEmpty(item.Name)) {
                    _dct[item.Name] = item.Value;
                }
            }
        }

    }
}
