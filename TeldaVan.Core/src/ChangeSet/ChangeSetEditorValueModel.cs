/*
 * View model for one column assignment in a change-set item. It holds a column name, a value kind,
 * and separate stores for text, logical and binary content; which store counts depends on
 * ValueType. Every setter raises its own notification, asks the owning item to refresh ValuesText,
 * and calls Modify on the editor through the item. Commands let the user edit text in a dialog,
 * load text or bytes from a chosen file, or remove the value from its item. GetDbShellObject and
 * LoadFromDbShell map between this model and a plain ChangeSetValue, inferring the kind from the
 * stored value's type on load.
 */
using TeldaVan.Core.Utility;
using TeldaVan.Core.Utility.Injecting;
using DbShell.Driver.Common.ChangeSet;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.CommonTypeSystem;
using DbShell.Driver.Common.Utility;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace TeldaVan.Core.ChangeSet
{
    public class ChangeSetEditorValueModel : ViewModelBase
    {
        private string _columnName;
        internal ChangeSetEditorItemModel _item;

        public ICommand RemoveValueCommand
        {
            get;
            private set;
        }

        public ICommand LoadBinaryCommand
        {
            get;
            private set;
        }

        public ICommand LoadTextCommand
        {
            get;
            private set;
        }

        public ICommand EditTextCommand
        {
            get;
            private set;
        }

        public ChangeSetEditorValueModel(ChangeSetEditorItemModel item)
        {
            _item = item;
            RemoveValueCommand = new RelayCommand((p) => RemoveValue());
            LoadBinaryCommand = new RelayCommand((p) => LoadBinary());
            LoadTextCommand = new RelayCommand((p) => LoadText());
            EditTextCommand = new RelayCommand(p => EditText());
        }

        private void EditText()
        {
            string txt = ValueText;
            // The current text is passed by ref, and the model is updated only when the dialog
            // returns true.
            if (Dialog.EditText("Plase type text", ref txt))
                this.ValueText = txt;
        }

        private void LoadBinary()
        {
            var ofd = new OpenFileDialog();
            // ShowDialog returns a nullable bool, so only an explicit true reads the file. A
            // cancelled dialog leaves the value as it was.
            if (ofd.ShowDialog() == true)
            {
                // Only the bytes change; ValueType is left as it was, so the bytes count only when
                // the kind is Binary.
                this.ValueBinary = File.ReadAllBytes(ofd.FileName);
            }
        }

        private void LoadText()
        {
            var ofd = new OpenFileDialog();
            if (ofd.ShowDialog() == true)
            {
                // Only the text changes, not ValueType; the whole file is read at once.
                this.ValueText = File.ReadAllText(ofd.FileName);
            }
        }

        private void RemoveValue()
        {
            _item.Values.Remove(this);
            _item._changeset.Modify();
        }


        public ChangeSetEditorItemModel Item
        {
            get { return _item; }
        }

        public string ColumnName
        {
            get { return _columnName; }
            set
            {
                _columnName = value;
                NotifyChanged("ColumnName");
                this.Item.NotifyChanged("ValuesText");
                _item._changeset.Modify();
            }
        }

        private ChangeSetValueType _valueType;

        public ChangeSetValueType ValueType
        {
            get { return _valueType; }
            set 
            { 
                _valueType = value;
                NotifyChanged("ValueType");
                this.Item.NotifyChanged("ValuesText");
                _item._changeset.Modify();
            }
        }

        /// <summary>
        /// Starts as an empty string, so labels and parsing see "" rather than null for a new
        /// value.
        /// </summary>
        private string _valueText = "";

        public string ValueText
        {
            get { return _valueText; }
            set        
            {
                _valueText = value;
                NotifyChanged("ValueText");
                this.Item.NotifyChanged("ValuesText");
                _item._changeset.Modify();
            }
        }

        private bool _valueLogical;

        public bool ValueLogical
        {
            get { return _valueLogical; }
            set 
            { 
                _valueLogical = value;
                NotifyChanged("ValueLogical");
                this.Item.NotifyChanged("ValuesText");
                _item._changeset.Modify();
            }
        }

        /// <summary>
        /// Starts as an empty array, so a new binary value shows "(0 bytes)".
        /// </summary>
        private byte[] _valueBinary = new byte[0];

        public byte[] ValueBinary
        {
            get { return _valueBinary; }
            set 
            { 
                _valueBinary = value;
                NotifyChanged("ValueBinary");
                NotifyChanged("BinaryBytes");
                this.Item.NotifyChanged("ValuesText");
                _item._changeset.Modify();
            }
        }

        /// <summary>
        /// Short label used in the owning item's ValuesText. For example, the text "a\nb\nc"
        /// contains newlines, and splitting on '\n' gives 3 parts, so it shows "(3 lines)". A
        /// 10-byte binary shows "(10 bytes)".
        /// </summary>
        public override string ToString()
        {
            switch (ValueType)
            {
                case ChangeSetValueType.Null: return "(NULL)";
                case ChangeSetValueType.Number:
                    return ValueText ?? "";
                case ChangeSetValueType.Text:
                    if (ValueText != null && ValueText.Contains("\n"))
                        return String.Format("({0} lines)", ValueText.Split('\n').Length);
                    return ValueText ?? "";
                case ChangeSetValueType.Logical:
                    return ValueLogical ? "(true)" : "(false)";
                case ChangeSetValueType.Binary:
                    if (ValueBinary != null)
                        return String.Format("({0} bytes)", ValueBinary.Length);
                    return "";
                default: return "";
            }
        }

        /// <summary>
        /// Length of the binary content, or 0 when ValueBinary is null; the ValueBinary setter
        /// raises this property's notification.
        /// </summary>
        public int BinaryBytes
        {
            get
            {
                if (this.ValueBinary == null)
                    return 0;
                return this.ValueBinary.Length;
            }
            set
            {
            }
        }

        public ChangeSetValue GetDbShellObject()
        {
            // The value stays null for the Null kind and for any kind not handled below.
            object value = null;
            switch (ValueType)
            {
                case ChangeSetValueType.Text: value = this.ValueText; break;
                case ChangeSetValueType.Number:
                    decimal val;
                    // Parsed with invariant culture, so "1234.5" gives 1234.5. Text that fails to
                    // parse, including the empty string, leaves the value null.
                    if (decimal.TryParse(this.ValueText, NumberStyles.Number, CultureInfo.InvariantCulture, out val))
                        value = val;
                    break;
                case ChangeSetValueType.Logical:
                    value = this.ValueLogical;
                    break;
                case ChangeSetValueType.Binary:
                    value = this.ValueBinary;
                    break;
                case ChangeSetValueType.Null:
                    value = null;
                    break;
            }
            return new ChangeSetValue()
            {
                Column = this.ColumnName,
                Value = value,
            };
        }

        public void LoadFromDbShell(ChangeSetValue value)
        {
            ColumnName = value.Column;
            // The raw value is wrapped in a CdlValueHolder so its storage type decides the kind.
            // Numbers are checked first, then boolean, byte array and string; anything else falls
            // back to Null.
            var wr = new CdlValueHolder();
            wr.ReadFrom(value.Value);
            if (wr.GetFieldType().IsNumber())
            {
                // Invariant culture keeps '.' as the decimal point, so 2.5 becomes "2.5", which
                // the invariant parse in GetDbShellObject reads back.
                ValueText = Convert.ToString(value.Value, CultureInfo.InvariantCulture);
                // Content is set before the kind. Each setter calls Modify separately, so loading
                // one value marks the editor modified several times.
                ValueType = ChangeSetValueType.Number;
            }
            else if (wr.GetFieldType() == TypeStorage.Boolean)
            {
                ValueLogical = wr.GetBoolean();
                ValueType = ChangeSetValueType.Logical;
            }
            else if (wr.GetFieldType() == TypeStorage.ByteArray)
            {
                ValueBinary = wr.GetByteArray();
                ValueType = ChangeSetValueType.Binary;
            }
            else if (wr.GetFieldType() == TypeStorage.String)
            {
                ValueText = wr.GetString();
                ValueType = ChangeSetValueType.Text;
            }
            else
                ValueType = ChangeSetValueType.Null;
        }
    }
}
