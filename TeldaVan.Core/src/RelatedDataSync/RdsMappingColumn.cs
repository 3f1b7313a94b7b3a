/*
 * Models the column-level settings of a related-data-sync mapping designer and turns them into
 * DbShell TargetColumn and TargetReference objects. RdsMappingColumn keeps each sync flag (key,
 * restriction, insert, update, compare), a value type and source data, and pairs most of them with
 * a "Detected" value so changes from the detected state can be found. While a column is the
 * Column1 side of a reference whose Table1 is the column's table, the flag getters and setters
 * read and write that reference instead of local fields. RdsMappingReference links Table1 and
 * Table2 through RdsMappingReferenceColumnPair items, and stores the pairs in XML by column name.
 * LoadFromXml looks those names up in Table1 and Table2, so both tables must be set before the
 * pairs are read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DbShell.RelatedDataSync;
using System.Windows.Input;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Structure;

namespace TeldaVan.Core.RelatedDataSync
{
    /// <summary>
    /// Designer column for one database column of an RdsMappingTable; its setters call each other
    /// to keep the flags consistent and raise change notifications for the column and its table.
    /// </summary>
    public class RdsMappingColumn : DesignerTools.DesignerColumnBase
    {
        public ICommand ClearCommand { get; private set; }

        public RdsMappingColumn(RdsMappingTable table, ColumnInfo col)
        {
            _table = table;
            _column = col;
            // The app object supplies the Image shown for this column.
            _appobj = new AppObjects.TableColumnAppObject(col);
            ClearCommand = new RelayCommand((x) => Clear());
        }

        /// <summary>
        /// Resets the value type to Column, empties the source data and drops the restriction. The
        /// insert, update, compare and key flags are cleared only when no reference owns the
        /// column, because for a referenced column those setters would write to the shared
        /// reference. IsUpdateRestriction, IsDeleteRestriction and CompareSelectorFunction keep
        /// their values.
        /// </summary>
        void Clear()
        {
            ValueType = TargetColumnValueType.Column;
            SourceData = "";
            IsRestriction = false;
            if (AssociatedReference == null)
            {
                IsKey = false;
                Update = false;
                Insert = false;
                Compare = false;
            }
        }


        public override Core.DesignerTools.DesignerTableBase TableBase => Table;

        ColumnInfo _column;
        RdsMappingTable _table;
        Core.AppObjects.TableColumnAppObject _appobj;
        public RdsMappingTable Table { get { return _table; } }
        public bool NotNull { get { return _column.NotNull; } }
        public override string ColumnName { get { return _column.Name; } }
        public string Image { get { return _appobj.Image; } }

        /// <summary>
        /// Each flag has a current field and a Detected field; IsSomethingAssigned compares the
        /// pairs to tell user changes from detected defaults.
        /// </summary>
        bool _compare;
        bool _compareDetected;

        bool _isKey;
        bool _isKeyDetected;

        TargetColumnValueType _valueType = TargetColumnValueType.Column;
        TargetColumnValueType _valueTypeDetected = TargetColumnValueType.Column;
        bool _isRestriction = false;
        bool _insert;
        bool _insertDetected;
        bool _update;
        bool _updateDetected;
        string _sourceData;
        string _sourceDataDetected;
        bool _isUpdateRestriction;
        bool _isDeleteRestriction;
        string _compareSelectorFunction;

        [DbShell.Driver.Common.Utility.XmlElemAttribute()]
        public bool IsKey
        {
            // Writes to the associated reference when there is one, otherwise to the local field.
            // Turning a key on forces the other flags: no restriction, no compare, insert on,
            // update off. Turning it off changes nothing else.
            set {
                if (AssociatedReference != null)
                {
                    AssociatedReference.IsKey = value;
                }
                else
                {
                    _isKey = value;
                }
                if (value)
                {
                    // Set to false, so IsRestriction does not run its own cascade and does not
                    // call back into IsKey.
                    IsRestriction = false;
                    Compare = false;
                    Insert = true;
                    Update = false;
                }
                ChangedAdditionalImages();
                NotifyChanged("IsKey");
                // The table's header colour and key texts depend on its key columns, so the table
                // is notified too.
                _table.NotifyChanged("HeaderColor");
                _table.NotifyChanged("KeyText");
                _table.NotifyChanged("KeyInfoText");
            }
            get
            {
                return AssociatedReference != null? AssociatedReference.IsKey : _isKey;
            }
        }
        /// <summary>
        /// Writes _isKey directly, skipping both the reference redirect and the cascade in IsKey,
        /// so loading a detected key leaves Insert, Update and Compare unchanged.
        /// </summary>
        public bool IsKeyDetected
        {
            get
            {
                return _isKeyDetected;
            }
            set
            {
                _isKey = value;
                _isKeyDetected = value;
                NotifyChanged("IsKey");
                _table.NotifyChanged("KeyText");
                _table.NotifyChanged("KeyInfoText");
            }
        }

        /// <summary>
        /// Computed again on every access by scanning the parent's references, and many getters
        /// call it, so each read costs a scan. It matches only when this column is a pair's Column1
        /// and the reference's Table1 is this column's table. A column on the Table2 side is not
        /// associated. The result is null when the table has no parent.
        /// </summary>
        public RdsMappingReference AssociatedReference
        {
            get
            {
                if (_table.Parent == null)
                    return null;
                return _table.Parent.References.FirstOrDefault(fk => fk.Table1 == _table && fk.Columns.Any(x => x.Column1 == this));
            }
        }

        [DbShell.Driver.Common.Utility.XmlElemAttribute()]
        public TargetColumnValueType ValueType
        {
            // Ignored while a reference owns the column, and the getter then reports Column.
            // Choosing a type only turns flags on, never off. Source and Expresion enable update,
            // insert and compare; Value enables insert; SpecialValue enables insert and update;
            // Column and Template leave the flags as they are.
            set {
                if (AssociatedReference != null)
                    return;
                _valueType = value;
                NotifyChanged("ValueType");
                switch (value)
                {
                    case TargetColumnValueType.Source:
                    case TargetColumnValueType.Expresion:
                        Update = true;
                        Insert = true;
                        Compare = true;
                        break;
                    case TargetColumnValueType.Value:
                        Insert = true;
                        break;
                    case TargetColumnValueType.SpecialValue:
                        Insert = true;
                        Update = true;
                        break;
                }
                ChangedAdditionalImages();
            }
            get { return AssociatedReference != null? TargetColumnValueType.Column : _valueType; }
        }
        public TargetColumnValueType ValueTypeDetected
        {
            // Unlike IsKeyDetected, this goes through the ValueType setter, so the flag defaults
            // for the detected type are applied as well.
            set
            {
                _valueTypeDetected = value;
                ValueType = value;
            }
            get
            {
                return _valueTypeDetected;
            }
        }
        /// <summary>
        /// The delete and update restriction flags and the compare selector are stored locally even
        /// when a reference owns the column.
        /// </summary>
        [DbShell.Driver.Common.Utility.XmlElemAttribute()]
        public bool IsDeleteRestriction
        {
            set
            {
                _isDeleteRestriction = value;
                NotifyChanged("IsDeleteRestriction");
            }
            get
            {
                return _isDeleteRestriction;
            }
        }

        [DbShell.Driver.Common.Utility.XmlElemAttribute()]
        public bool IsUpdateRestriction
        {
            set
            {
                _isUpdateRestriction = value;
                NotifyChanged("IsUpdateRestriction");
            }
            get
            {
                return _isUpdateRestriction;
            }
        }

        [DbShell.Driver.Common.Utility.XmlElemAttribute()]
        public string CompareSelectorFunction
        {
            set
            {
                _compareSelectorFunction = value;
                NotifyChanged("CompareSelectorFunction");
            }
            get
            {
                return _compareSelectorFunction;
            }
        }

        [DbShell.Driver.Common.Utility.XmlElemAttribute()]
        public bool IsRestriction
        {
            // Mirrors IsKey: stored on the reference when associated. When true, it clears the key
            // and compare flags, turns insert on and update off. Setting IsKey to false here does
            // not cascade back.
            set
            {
                if (AssociatedReference != null)
                {
                    AssociatedReference.IsRestriction = value;
                }
                else
                    _isRestriction = value;
                NotifyChanged("IsRestriction");
                if (value)
                {
                    IsKey = false;
                    Compare = false;
                    Insert = true;
                    Update = false;
                }
                ChangedAdditionalImages();
                _table.NotifyChanged("HeaderColor");
                _table.NotifyChanged("RestrictionInfoText");
            }
            get { return AssociatedReference != null? AssociatedReference.IsRestriction : _isRestriction; }
        }

        [DbShell.Driver.Common.Utility.XmlElemAttribute()]
        public bool Insert
        {
            // Insert, Update and Compare use the same redirect as IsKey, without any cascade.
            set
            {
                if (AssociatedReference != null)
                {
                    AssociatedReference.Insert = value;
                }
                else
                    _insert = value;
                NotifyChanged("Insert");
            }
            get { return AssociatedReference != null? AssociatedReference.Insert : _insert; }
        }

        public bool InsertDetected
        {
            // Insert, Update, Compare and SourceData Detected setters store the detected value,
            // then call the normal setter so the current value matches it.
            set
            {
                _insertDetected = value;
                Insert = value;
            }
            get
            {
                return _insertDetected;
            }
        }

        /// <summary>
        /// Returns null when the column carries no setting, and also when a reference owns it,
        /// since the reference exports those flags through GetDbShellReference. SourceData goes
        /// into the field chosen by ValueType: for example, Value with "5" sets Value = "5". The
        /// Column type fills none of them.
        /// </summary>
        public TargetColumn CreateRdsColumn()
        {
            if (IsSomethingSet == false)
                return null;
            if (AssociatedReference != null)
                return null;
            TargetColumn col = new TargetColumn()
            {
                Compare = this.Compare,
                Insert = this.Insert,
                Update = this.Update,
                IsKey = this.IsKey,
                IsRestriction = this.IsRestriction,
                Name = this.ColumnName,
                ValueType = this.ValueType,
                IsUpdateRestriction = IsUpdateRestriction,
                IsDeleteRestriction = IsDeleteRestriction,
                CompareSelectorFunction = this.CompareSelectorFunction
            };
            switch (ValueType)
            {
                case TargetColumnValueType.Expresion:
                    col.Expression = SourceData;
                    break;
                case TargetColumnValueType.Source:
                    col.Source = SourceData;
                    break;
                case TargetColumnValueType.Value:
                    col.Value = SourceData;
                    break;
                case TargetColumnValueType.Template:
                    col.Template = SourceData;
                    break;
                case TargetColumnValueType.SpecialValue:
                    // Enum.Parse throws when SourceData is null, empty or not a
                    // TargetColumnSpecialValue member name or number, so a SpecialValue column
                    // needs valid text before export.
                    col.SpecialValue = (TargetColumnSpecialValue)Enum.Parse(typeof(TargetColumnSpecialValue),  SourceData);
                    break;
            }
            return col;
        }

        [DbShell.Driver.Common.Utility.XmlElemAttribute()]
        public bool Update
        {
            set
            {
                if (AssociatedReference != null)
                {
                    AssociatedReference.Update = value;
                }
                else
                    _update = value;
                NotifyChanged("Update");
            }
            get { return AssociatedReference != null? AssociatedReference.Update : _update; }
        }
        public bool UpdateDetected
        {
            set
            {
                _updateDetected = value;
                Update = value;
            }
            get
            {
                return _updateDetected;
            }
        }

        [DbShell.Driver.Common.Utility.XmlElemAttribute()]
        public bool Compare
        {
            set
            {
                if (AssociatedReference != null)
                {
                    AssociatedReference.Compare = value;
                }
                else
                    _compare = value;
                NotifyChanged("Compare");
                // The compare icon is one of the additional images, so they are refreshed.
                ChangedAdditionalImages();
            }
            get { return AssociatedReference != null? AssociatedReference.Compare : _compare; }
        }
        public bool CompareDetected
        {
            set
            {
                _compareDetected = value;
                Compare = value;
            }
            get
            {
                return _compareDetected;
            }
        }

        [DbShell.Driver.Common.Utility.XmlElemAttribute()]
        public string SourceData
        {
            set
            {
                // "(Reference)" is the placeholder the getter returns for a referenced column; a
                // bound editor writing it back is ignored, so the real source data is not replaced
                // by it.
                if (value == "(Reference)")
                    return;
                _sourceData = value;
                NotifyChanged("SourceData");
                NotifyChanged("KeyInfoText");
                NotifyChanged("RestrictionInfoText");
                // Numeric text switches the type to Value. For example, "42" passes int.TryParse,
                // and "3.5" or "1,000" pass the invariant-culture double parse, whose Number style
                // allows group separators. Text such as "Name" keeps the current type. The switch
                // has no effect while a reference owns the column.
                if (!String.IsNullOrEmpty(value))
                {
                    int iv;
                    double dv;
                    if (int.TryParse(value, out iv) ||
                        double.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out dv))
                        ValueType = TargetColumnValueType.Value;
                }
                ChangedAdditionalImages();
            }
            get { return AssociatedReference != null? "(Reference)" : _sourceData; }
        }

        public string SourceDataDetected
        {
            set
            {
                _sourceDataDetected = value;
                SourceData = value;
            }
            get
            {
                return _sourceDataDetected;
            }
        }


        /// <summary>
        /// Tells the grid which cells to lock. Insert, Update and Compare are locked for key or
        /// restriction columns because those setters force them. Source cells are locked for
        /// referenced columns, which only show the placeholder.
        /// </summary>
        public bool DisableEdit(string column)
        {
            if (IsKey || IsRestriction)
            {
                if (column == "Compare" || column == "Update" || column == "Insert")
                    return true;
            }
            if (AssociatedReference != null)
            {
                if (column == "Source" || column == "SourceData")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when any flag is on, the source data is non-empty, or the type is not Column. A
        /// referenced column always counts, because SourceData then returns "(Reference)".
        /// </summary>
        public bool IsSomethingSet
        {
            get
            {
                if (Compare)
                    return true;
                if (Update)
                    return true;
                if (Insert)
                    return true;
                if (IsKey)
                    return true;
                if (IsRestriction)
                    return true;
                if (!String.IsNullOrEmpty(SourceData))
                    return true;
                if (ValueType != TargetColumnValueType.Column)
                    return true;
                return false;
            }
        }
        /// <summary>
        /// True when a flag, the type or the source data differs from its detected value.
        /// IsRestriction counts whenever it is on, because it has no detected counterpart. For
        /// source data, null and empty count as equal: detected "" with current "x" counts as a
        /// change, while detected "a" with current "a" does not.
        /// </summary>
        public override bool IsSomethingAssigned
        {
            get
            {
                if (Compare != CompareDetected)
                    return true;
                if (Update != UpdateDetected)
                    return true;
                if (Insert != InsertDetected)
                    return true;
                if (IsKey != IsKeyDetected)
                    return true;
                if (IsRestriction)
                    return true;
                if (String.IsNullOrEmpty(SourceDataDetected))
                {
                    if (!String.IsNullOrEmpty(SourceData))
                        return true;
                }
                else if (SourceData != SourceDataDetected)
                    return true;
                if (ValueType != ValueTypeDetected)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Builds small icon paths for key, restriction, compare and reference. It reads
        /// _sourceData, not SourceData, so the "(Reference)" placeholder never adds a Value or
        /// Source icon. Other value types get no icon.
        /// </summary>
        public override List<string> AdditionalImages
        {
            get
            {
                List<string> ret = new List<string>();
                if (IsKey)
                    ret.Add("/Images/primary_keysmall.png");
                if (IsRestriction)
                    ret.Add("/Images/triggersmall.png");
                if (Compare)
                    ret.Add("/Images/equal_small.png");
                if (AssociatedReference != null)
                    ret.Add("/Images/referencessmall.png");

                if (!String.IsNullOrEmpty(_sourceData))
                {
                    switch (ValueType)
                    {
                        case TargetColumnValueType.Value:
                            ret.Add("/Images/variablesmall.png");
                            break;
                        case TargetColumnValueType.Source:
                            ret.Add("/Images/exportsmall.png");
                            break;
                    }
                }
                return ret;

            }
        }
    }

    /// <summary>
    /// One column from each side of a reference; either column may still be null after AddColumn.
    /// </summary>
    public class RdsMappingReferenceColumnPair : DesignerTools.DesignerReferenceColumnBase
    {

        public RdsMappingColumn Column1 { get; set; }
        public RdsMappingColumn Column2 { get; set; }

        public ICommand RemoveColumnCommand { get; private set; }

        public RdsMappingReference Reference { get; private set; }

        public RdsMappingReferenceColumnPair(RdsMappingReference fk, RdsMappingColumn column1, RdsMappingColumn column2)
        {
            this.Column1 = column1;
            this.Column2 = column2;
            this.Reference = fk;
            RemoveColumnCommand = new RelayCommand((p) => RemoveColumn());
        }


        public override Core.DesignerTools.DesignerColumnBase ColumnBase1 => Column1;

        public override Core.DesignerTools.DesignerColumnBase ColumnBase2 => Column2;

        /// <summary>
        /// Removes this pair from its owning reference; after removing the last pair, Column1 no
        /// longer resolves AssociatedReference to that reference.
        /// </summary>
        void RemoveColumn()
        {
            Reference.Columns.Remove(this);
        }
    }




    /// <summary>
    /// Link between two mapping tables. Its own key, restriction, insert, update and compare flags
    /// stand in for those of every Column1 in its pairs.
    /// </summary>
    public class RdsMappingReference : DesignerTools.DesignerReferenceBase
    {
        public override Core.DesignerTools.DesignerViewModelBase DesignerBase => Parent;

        public ICommand AddColumnCommand { get; private set; }
        public ICommand SwapBaseRefCommand { get; private set; }

        public RdsMappingViewModel Parent { get; private set; }

        /// <summary>
        /// Returns a new list on every call, so changes to it do not affect Columns.
        /// </summary>
        public override List<DesignerTools.DesignerReferenceColumnBase> ColumnsBase => new List<DesignerTools.DesignerReferenceColumnBase>(Columns);

        public ObservableCollection<RdsMappingReferenceColumnPair> Columns { get; private set; } = new ObservableCollection<RdsMappingReferenceColumnPair>();

        public RdsMappingReference(RdsMappingViewModel model)
        {
            Parent = model;


            AddColumnCommand = new RelayCommand((p) => AddColumn());
            SwapBaseRefCommand = new RelayCommand((p) => SwapBaseRef());
        }

        /// <summary>
        /// When this reference is selected, it is deselected before the swap and selected again
        /// after, so the selection handling sees the new direction. Swapping also changes which
        /// columns are associated, because AssociatedReference matches only Column1 on Table1. Each
        /// table assignment sends its own placement message, so two are sent.
        /// </summary>
        void SwapBaseRef()
        {
            bool test = false;

            if (Parent.SelectedReference == this)
            {
                DesignerBase.OnReferenceClick(null);
                test = true;
            }
            foreach (var col in Columns)
            {
                RdsMappingColumn tmp = col.Column1;
                col.Column1 = col.Column2;
                col.Column2 = tmp;
            }

            RdsMappingTable tbl = Table1;
            Table1 = Table2;
            Table2 = tbl;

            if (test)
            {
                DesignerBase.OnReferenceClick(this);
            }
        }

        RdsMappingTable _table1, _table2;
        /// <summary>
        /// Besides notifying, broadcasts a PlaceDesignerReferencesMessage through the MVVM Light
        /// default messenger so the designer can reposition reference lines.
        /// </summary>
        public RdsMappingTable Table1 { get { return _table1; } set { _table1 = value; NotifyChanged("Table1"); GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new DesignerTools.PlaceDesignerReferencesMessage(Parent)); } }

        /// <summary>
        /// Table1 becomes the source and Table2 the target; each pair gives BaseName from Column1
        /// and RefName from Column2. Both columns of every pair must be set, because their names
        /// are read without null checks.
        /// </summary>
        public TargetReference GetDbShellReference()
        {
            TargetReference ret = new TargetReference();
            ret.Source = Table1Name;
            ret.Target = Table2Name;
            foreach (RdsMappingReferenceColumnPair refcol in Columns)
            {
                TargetReferenceColumn c = new TargetReferenceColumn() { BaseName = refcol.Column1.ColumnName, RefName = refcol.Column2.ColumnName };
                ret.Columns.Add(c);
            }
            ret.IsKey = IsKey;
            ret.IsRestriction = IsRestriction;
            ret.Insert = Insert;
            ret.Update = Update;
            ret.Compare = Compare;
            ret.Insert = Insert;
            return ret;
        }

        public RdsMappingTable Table2 { get { return _table2; } set { _table2 = value; NotifyChanged("Table2"); GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new DesignerTools.PlaceDesignerReferencesMessage(Parent)); } }

        /// <summary>
        /// Adds an empty pair; its columns are chosen afterwards through the designer.
        /// </summary>
        void AddColumn()
        {
            Columns.Add(new RdsMappingReferenceColumnPair(this, null, null));
        }

        /// <summary>
        /// The as casts mean any table that is not an RdsMappingTable is stored as null.
        /// </summary>
        public override Core.DesignerTools.DesignerTableBase TableBase1 { get => Table1 ; set => Table1 = value as RdsMappingTable; }
        public override Core.DesignerTools.DesignerTableBase TableBase2 { get => Table2; set => Table2 = value as RdsMappingTable; }

        /// <summary>
        /// After the base data, writes one Column child per pair with both column names; a pair
        /// with an unset column writes through the null-conditional access.
        /// </summary>
        public override void SaveToXml(System.Xml.XmlElement xml)
        {
            base.SaveToXml(xml);
            foreach (var p in Columns)
            {
                System.Xml.XmlElement cxml = DbShell.Driver.Common.Utility.XmlTool.AddChild(xml, "Column");
                cxml.SetAttribute("column1", p.Column1?.ColumnName);
                cxml.SetAttribute("column2", p.Column2?.ColumnName);

            }

        }

        /// <summary>
        /// Pairs whose names are missing from Table1 or Table2 are skipped. The result is false
        /// when the base load fails or no pair resolved. For example, with two Column elements
        /// where one names a column that no longer exists in Table2, one pair is added and true is
        /// returned.
        /// </summary>
        public override bool LoadFromXml(System.Xml.XmlElement xml)
        {
            bool ret = base.LoadFromXml(xml);
            if (ret)
            {
                foreach (System.Xml.XmlElement cxml in xml.SelectNodes("Column"))
                {
                    string col1name = cxml.GetAttribute("column1");
                    string col2name = cxml.GetAttribute("column2");
                    var col1 = Table1.Columns.FirstOrDefault(x => x.ColumnName == col1name);
                    var col2 = Table2.Columns.FirstOrDefault(x => x.ColumnName == col2name);
                    if (col1 != null && col2 != null)
                        Columns.Add(new RdsMappingReferenceColumnPair(this, col1, col2));
                }

            }
            return ret && Columns.Any();
        }

        bool _isKey, _isRestriction;

        [DbShell.Driver.Common.Utility.XmlElemAttribute()]
        public bool IsKey
        {

            get { return _isKey; }
            set
            {
                _isKey = value; NotifyChanged("IsKey");
            }
        }


        [DbShell.Driver.Common.Utility.XmlElemAttribute()]
        public bool IsRestriction
        {
            get { return _isRestriction; }
            set
            {
                _isRestriction = value;
                NotifyChanged("IsRestriction");
            }
        }

        /// <summary>
        /// New references start with insert, update and compare enabled and no key or restriction.
        /// </summary>
        bool _insert = true;
        bool _update = true;
        bool _compare = true;

        [DbShell.Driver.Common.Utility.XmlElemAttribute()]
        public bool Insert
        {
            get
            {
                return _insert;
            }
            set
            {
                _insert = value; NotifyChanged("Insert");
            }
        }

        [DbShell.Driver.Common.Utility.XmlElemAttribute()]
        public bool Update
        {
            get
            {
                return _update;
            }
            set
            {
                _update = value; NotifyChanged("Update");
            }
        }

        [DbShell.Driver.Common.Utility.XmlElemAttribute()]
        public bool Compare
        {
            get
            {
                return _compare;
            }
            set
            {
                _compare = value; NotifyChanged("Compare");
            }
        }


        /// <summary>
        /// The Table1-side columns of all pairs, the same ones AssociatedReference resolves to this
        /// reference; empty pairs contribute nulls.
        /// </summary>
        public List<RdsMappingColumn> AssociatedColumns => Columns.Select(x => x.Column1).ToList();
    }
}
