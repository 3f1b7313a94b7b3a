/*
 * Holds the ordered list of style items for one map layer, along with the commands a UI uses to
 * edit it. Order matters: GeoObjectStyler tests points against the items in this order, and later
 * items override earlier ones. Styles round-trip as XML, with one Item element per style, both for
 * the clipboard and through SaveToXml and LoadFromXml.
 */
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Xml;

namespace TeldaVan.Core.Maps
{
    public class MapStyleModel : ViewModelBase, IExplicitXmlPersistent
    {
        public MapLayer Layer { get; private set; }
        public ObservableCollection<MapStyleItemModel> Items { get; set; } = new ObservableCollection<MapStyleItemModel>();

        private MapStyleItemModel _selectedItem;
        public MapStyleItemModel SelectedItem
        {
            get { return _selectedItem; }
            set { _selectedItem = value; NotifyChanged("SelectedItem"); NotifyChanged("IsSelectedItem"); }
        }
        public bool IsSelectedItem
        {
            get { return SelectedItem != null; }
        }


        public ICommand AddMapStyleItemCommand { get; private set; }
        public ICommand RemoveMapStyleItemCommand { get; private set; }
        public ICommand MoveUpMapStyleItemCommand { get; private set; }
        public ICommand MoveDownMapStyleItemCommand { get; private set; }
        public ICommand CopyStyleCommand { get; private set; }
        public ICommand PasteStyleCommand { get; private set; }
        public ICommand ClearStyleCommand { get; private set; }

        public MapStyleModel(MapLayer layer)
        {
            AddMapStyleItemCommand = new RelayCommand(x => AddItem());
            RemoveMapStyleItemCommand = new RelayCommand(x => RemoveItem(), x => SelectedItem != null);
            // Move commands are enabled only when the selected item has a neighbour in that
            // direction, which keeps MoveItem's target index in range.
            MoveUpMapStyleItemCommand = new RelayCommand(x => MoveItem(-1), x => SelectedItem != null && Items.IndexOf(SelectedItem) > 0);
            MoveDownMapStyleItemCommand = new RelayCommand(x => MoveItem(1), x => SelectedItem != null && Items.IndexOf(SelectedItem) < Items.Count - 1);
            CopyStyleCommand = new RelayCommand(x => CopyStyle());
            PasteStyleCommand = new RelayCommand(x => PasteStyle());
            ClearStyleCommand = new RelayCommand(x => ClearStyle());
            Layer = layer;
        }

        private void ClearStyle()
        {
            // Only clearing the whole list asks for confirmation, and it also tells the layer to
            // refresh.
            if (Injecting.Dialog.Confirm("Really delete all style items?"))
            {
                Items.Clear();
                Layer.ChangedThis();
            }
        }

        private void PasteStyle()
        {
            var txt = Clipboard.GetText();
            if (txt == null)
            {
                Injecting.Dialog.Error("There are no style data in clipboard");
                return;
            }
            var doc = new XmlDocument();
            // With no resolver, the parser does not fetch external DTDs or entities named in the
            // pasted text.
            doc.XmlResolver = null;
            try
            {
                doc.LoadXml(txt);
                // Pasted items are appended after the existing ones. A parse failure and an error
                // while loading show the same message.
                LoadFromXml(doc.DocumentElement);
            }
            catch
            {
                Injecting.Dialog.Error("There are no style data in clipboard");
                return;
            }
        }

        private void CopyStyle()
        {
            // The XML goes to the clipboard in both plain and Unicode text formats, so readers of
            // either format find it.
            var doc = XmlTool.CreateDocument("MapStyle");
            SaveToXml(doc.DocumentElement);
            var xml = XmlTool.GetDocumentXml(doc, true);
            Clipboard.SetText(xml, TextDataFormat.Text);
            Clipboard.SetText(xml, TextDataFormat.UnicodeText);
        }

        private void MoveItem(int d)
        {
            var index = Items.IndexOf(SelectedItem);
            // d is -1 or +1 from the commands, so the selected item swaps with its neighbour.
            Items.Exchange(index, index + d);
        }

        private void AddItem()
        {
            Items.Add(new MapStyleItemModel(Layer));
            // The new item becomes selected so it can be edited at once.
            SelectedItem = Items.Last();
        }

        private void RemoveItem()
        {
            Items.Remove(SelectedItem);
            SelectedItem = null;
        }

        internal void ChangedDb()
        {
            foreach (var st in Items)
            {
                st.ChangedDb();
            }
        }

        public void SaveToXml(XmlElement xml)
        {
            foreach (var st in Items)
            {
                st.SaveProperties(xml.AddChild("Item"));
            }
        }

        /// <summary>
        /// Each Item child becomes a new style item bound to this layer; other child elements are
        /// ignored.
        /// </summary>
        public void LoadFromXml(XmlElement xml)
        {
            foreach (XmlElement item in xml.SelectNodes("Item"))
            {
                var st = new MapStyleItemModel(Layer);
                st.LoadProperties(item);
                Items.Add(st);
            }
        }
    }
}
