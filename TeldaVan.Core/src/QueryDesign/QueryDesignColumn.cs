/*
 * Models one column of a table in the visual query designer and stores its per-column settings:
 * output flag, alias, grouping, aggregate, sort, filters, join condition, update expression and
 * insert target. Most setters raise change notifications and call back into the owning subquery
 * (ChangedSql, AnalyseParameters, SetSort, GetNewOutputIndex) so the generated SQL and the column
 * lists stay current. CreateExpression and CreateResultExpression turn the column or a custom
 * expression into a DML expression tree, and FilterAndJoinCondition merges the parsed join
 * condition with the base filter. A column is built from a database column, from a name missing
 * from the model, or as a custom expression on the subquery alone.
 */
#region Using Directives

using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.DesignerTools;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.CommonTypeSystem;
using DbShell.Driver.Common.DmlFramework;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using GalaSoft.MvvmLight.Messaging;

#endregion

namespace TeldaVan.Core.QueryDesign
{
    public class QueryDesignColumn : DesignerColumnBase
    {

        #region ViewModel

        public override DesignerTableBase TableBase => Table;

        #endregion

        #region Fields

        /// <summary>
        /// Null for not-in-model and custom columns; ColumnName, NotNull, Image and CommonType fall
        /// back to defaults in that case.
        /// </summary>
        private ColumnInfo _column;

        /// <summary>
        /// Set only together with _column, which is why AddReference and the add-reference command
        /// test it for null.
        /// </summary>
        private ColumnAppObject _appobj;

        public QueryDesignSubqueryModel Subquery { get; private set; }

        private bool _isOutput;

        private string _alias;

        private bool _isGrouped;

        /// <summary>
        /// Three dashes mean no aggregate; IsAggregate, VisibleInList and IsSomethingAssigned
        /// compare against this exact string.
        /// </summary>
        private string _aggregate = "---";

        private string _updateExpression;

        private string _targetColumn;

        private string _customExpression;

        /// <summary>
        /// Stays -1 until IsOutput is set, when the subquery supplies an output index.
        /// </summary>
        private int _columnIndex = -1;

        private string _notInModelColumnName;

        /// <summary>
        /// Null is read as no joins by HasReference and as no parent reference by HasSort.
        /// </summary>
        public QueryComputedColumn Computed;

        private int _sortOrder;

        private string _joinConditionFilter;

        /// <summary>
        /// This flag and the compiled condition form a cache that the JoinConditionFilter setter
        /// resets and JoinConditionCompiled fills on first read.
        /// </summary>
        private bool _isParsedJoinCondition;
        private DmlfConditionBase _joinConditionCompiled;
        private string _groupFilter;
        public QueryDesignTable Table { get; private set; }

        #endregion


        #region Commands

        public ICommand AddReferenceCommand { get; }

        public ICommand SortAscCommand { get;  }

        public ICommand SortDescCommand { get;  }

        public ICommand UnSortCommand { get;  }

        #endregion

        #region Constructors

        /// <summary>
        /// Shared by both table constructors. The subquery comes from the table's parent, and the
        /// add-reference command is enabled only when the column's app object reports a reference.
        /// </summary>
        private QueryDesignColumn(QueryDesignTable table)
        {
            Table = table;
            Subquery = Table.Parent;
            AddReferenceCommand = new RelayCommand(p => AddReference(),p=> _appobj != null && _appobj.GetReference() != null);
            SortAscCommand = new RelayCommand(p => SetSort(false), p => SortAvailable(false));
            SortDescCommand = new RelayCommand(p => SetSort(true), p => SortAvailable(true));
            UnSortCommand = new RelayCommand(p => SetSort(null), p => SortAvailable(null));
        }

        public QueryDesignColumn(QueryDesignTable table, ColumnInfo column) : this(table)
        {
            _column = column;
            _appobj = new TableColumnAppObject(_column);
        }

        public QueryDesignColumn(QueryDesignTable table, string notInModelName) : this(table)
        {
            _notInModelColumnName = notInModelName;
        }


        [XmlElem]
        public bool IsCustomColumn { get; set; }

        /// <summary>
        /// Custom columns have no table and skip the shared constructor, so Table and the four
        /// commands stay null.
        /// </summary>
        public QueryDesignColumn(QueryDesignSubqueryModel subquery)
        {
            Subquery = subquery;
            IsCustomColumn = true;
        }

        #endregion


        #region Helpers

        /// <summary>
        /// Enables a direction only if it differs from the current one. When sorted ascending,
        /// ascending is off while descending and unsort are on. When unsorted, both directions are
        /// on and unsort is off.
        /// </summary>
        bool SortAvailable(bool? desc)
        {
            return desc != IsSortedDesc || (desc == null) != (IsSortedDesc == null);
        }

        void SetSort(bool? desc)
        {
            Subquery.SetSort(this, desc);
        }

        /// <summary>
        /// Loads the referenced table from the database and looks up the referenced column by name.
        /// Only when that column is found is the table added to the subquery, linked to this column
        /// and sent for placement on the canvas. If the column is missing, the table that was built
        /// is dropped.
        /// </summary>
        void AddReference()
        {
            if (_appobj == null)
                return;

            var refcol = _appobj.GetReference();
            var table = new QueryDesignTable(Subquery);
            table.FullName = refcol.TableDataAppObject.FullName;
            table.FillFromDatabase();
            var column = table.Columns.FirstOrDefault(x => x.ColumnName == refcol.ColumnName);
            if(column == null) return;
            Subquery.Items.Add(table);
            Subquery.AddReference(this, column);

            Messenger.Default.Send(new PlaceDesignerTablesMessage(Subquery, new QueryDesignTable[] { table }));

        }

        #endregion

        #region IDesignerTableObject implementation

        /// <summary>
        /// Returns null for custom columns, which have neither a model column nor a fallback name.
        /// </summary>
        public override string ColumnName
        {
            get
            {
                if (_column == null)
                    return _notInModelColumnName;
                return _column.Name;
            }
        }
        public string ColumnNameOrExpression
        {
            get
            {
                if (IsCustomColumn)
                    return CustomExpression;
                else
                    return ColumnName;
            }
            // Ignored for regular columns, whose name comes from the model.
            set {
                if (IsCustomColumn)
                    CustomExpression = value;
            }
        }

        public bool NotNull
        {
            get
            {
                if (_column == null)
                    return false;
                return _column.NotNull;
            }
        }


        public string Image
        {
            get
            {
                // Custom columns also get the cross icon, since they have no model column.
                if (_column == null)
                    return "/Images/column_cross_small.png";
                return _appobj.Image;
            }
        }

        #endregion

        #region Column display properties

        /// <summary>
        /// Sign gives the direction (positive ascending, negative descending) and magnitude gives
        /// the position; 0 means unsorted. The setter refreshes every derived sort property and
        /// marks the SQL as changed.
        /// </summary>
        [XmlElem]
        public int SortOrder
        {
            get { return _sortOrder; }
            set
            {
                _sortOrder = value;
                NotifyChanged("SortOrder");
                NotifyChanged("SortImage");
                NotifyChanged("SortOrderText");
                NotifyChanged("HasSort");
                Subquery.ChangedSql();
            }
        }


        /// <summary>
        /// Refreshes the properties whose visibility depends on the subquery's primary table or
        /// query type.
        /// </summary>
        public void OnChangePrimaryTableOrQueryType()
        {
            NotifyChanged("HasSort");
            NotifyChanged("HasUpdateExpression");
            NotifyChanged("IsOutput");
        }

        public string SortImage
        {
            get
            {
                if (SortOrder > 0) return "/Images/sort_ascendsmall.png";
                else if (SortOrder < 0) return "/Images/sort_descendsmall.png";
                else return null;
            }
        }

        public bool? IsSortedDesc
        {
            get
            {
                if (SortOrder < 0) return true;
                else if (SortOrder > 0) return false;
                else return null;
            }
        }

        /// <summary>
        /// Example: 2 gives "2nd, ascending", -3 gives "3rd, descending", 11 gives "11th,
        /// ascending" and 0 gives "---".
        /// </summary>
        public static string GetSortOrderText(int order)
        {
            if (order == 0) return "---";
            var abs = order < 0 ? -order : order;
            string prefix;
            switch (abs)
            {
                case 1:
                    prefix = "1st";
                    break;
                case 2:
                    prefix = "2nd";
                    break;
                case 3:
                    prefix = "3rd";
                    break;
                default:
                    prefix = abs + "th";
                    break;
            }
            if (order < 0) return prefix + ", descending";
            else return prefix+", ascending";
        }

        public string SortOrderText
        {
            get
            {
                return GetSortOrderText(SortOrder);
            }
            set
            {
                // Reverses GetSortOrderText by trying orders -10 through 9 and passing the first
                // match to the subquery. Text that matches none leaves the sort unchanged, and
                // "---" maps to 0.
                for(int i=-10;i<10;i++) if (GetSortOrderText(i) == value)
                {
                    
                    Subquery.SetSort(this, i);
                    break;

                }
            }
        }
        
        /// <summary>
        /// In a select query any nonzero sort counts. In other query types a sort counts only when
        /// the computed table has a parent reference whose join type is Left1 or Inner1.
        /// </summary>
        public bool HasSort
        {
            get
            {
                if (SortOrder == 0) return false;
                if (!Subquery.IsSelect)
                {
                    if(Computed != null && Computed.Table.LogicalComponent.ParentReference != null)
                    {
                        var jointype = Computed.Table.LogicalComponent.ParentReference.BasedOn.JoinType;
                        if(jointype == QueryDesignReferenceType.Left1 || jointype == QueryDesignReferenceType.Inner1)
                        {
                            return true;
                        }
                    }
                    return false;
                }
                return true;
            }
        }

        public bool HasUpdateExpression
        {
            get
            {
                // Update expressions matter only in update queries, so the flag is false elsewhere
                // even if text is stored.
                if (!Subquery.IsUpdate) return false;
                return !string.IsNullOrEmpty(UpdateExpression);
            }
        }

        [XmlElem]
        public string UpdateExpression
        {
            get { return _updateExpression; }
            set
            {
                _updateExpression = value;
                NotifyChanged("UpdateExpression");
                NotifyChanged("HasUpdateExpression");
                Subquery.ChangedSql();
            }
        }


        [XmlElem]
        public string TargetColumn
        {
            get { return _targetColumn; }
            set
            {
                _targetColumn = value;
                NotifyChanged("TargetColumn");
            }
        }

        [XmlElem]
        public string Alias
        {
            get { return _alias; }
            set
            {
                _alias = value;
                NotifyChanged("Alias");
                Subquery.ChangedSql();
            }
        }

        public string TableName{
            get { return Table?.FullName?.ToString();  }
        }
        public string TableDisplayName{
            get { return Table?.TableDisplayName ?? "---"; }
        }




        /// <summary>
        /// Gets whether column is output
        /// </summary>
        [XmlElem]
        public bool IsOutput
        {
            get { return _isOutput; }
            set
            {
                // The index is requested before the flag is stored, so GetNewOutputIndex still
                // sees the old value; this runs both when setting and when clearing the flag.
                ColumnIndex = Subquery.GetNewOutputIndex(this);
                _isOutput = value;
                NotifyChanged("IsOutput");
                Subquery.ChangedSql();
            }
        }


        [XmlElem]
        public bool IsGrouped
        {
            get { return _isGrouped; }
            set
            {
                _isGrouped = value;
                NotifyChanged("IsGrouped");
                // Aggregate and IsAggregate are also notified because the Aggregate getter depends
                // on grouping.
                NotifyChanged("Aggregate");
                NotifyChanged("IsAggregate");
                Subquery.NotifyChanged("IsGrouped");
            }
        }

        [XmlElem]
        public string Aggregate
        {
            // A grouped column reports no aggregate, but the stored value is kept and reappears
            // once grouping is cleared.
            get { return IsGrouped?"---":_aggregate; }
            set
            {
                _aggregate = value;
                NotifyChanged("Aggregate");
                NotifyChanged("IsAggregate");
                Subquery.ChangedSql();
            }
        }

        [XmlElem]
        public string CustomExpression
        {
            get { return _customExpression; }
            set
            {
                // Unlike most setters here, this one neither calls ChangedSql nor reanalyses
                // parameters.
                _customExpression = value;
                NotifyChanged("CustomExpression");
            }
        }
        
        [XmlElem]
        public int ColumnIndex
        {
            get { return _columnIndex; }
            set {
                _columnIndex = value;
                NotifyChanged("ColumnIndex");
            }
        }


        #endregion

        #region Name getters


        /// <summary>
        /// Custom columns have no table, so this yields the expression or an empty string;
        /// otherwise it is the table alias or name, a dot and the column name.
        /// </summary>
        public string FullDesignerName => Table == null ? (ColumnNameOrExpression ?? "") : Table.NameOrAlias + "." + ColumnName;
        public string FullSqlName => Table.FullSqlName + "." + QueryDesignViewModel.QuoteIdent(ColumnName);

        public override string ToString()
        {
            return FullDesignerName;
        }

        #endregion

        /// <summary>
        /// A case-insensitive substring test on the type name, so any type containing "geo" counts
        /// as spatial.
        /// </summary>
        private bool IsSpatialColumn => _column?.DataType != null && _column.DataType.ToLower().Contains("geo");

        /// <summary>
        /// A spatial column is emitted wrapped in CONVERT, so it needs an explicit alias.
        /// </summary>
        public bool AliasMustBeUsed => IsSpatialColumn;

        #region Output computation

        /// <summary>
        /// Tries three cases in order: a non-blank custom expression, then a spatial column
        /// converted to NVARCHAR(MAX), then a plain reference to the column in the table's source.
        /// </summary>
        public DmlfExpression CreateExpression()
        {
            if (!string.IsNullOrWhiteSpace(CustomExpression))
                return new DmlfSqlValueExpression { Value = CustomExpression };
            if (IsSpatialColumn)
                return new DmlfFuncCallExpression("CONVERT", new DmlfSqlValueExpression
                {
                    Value = "NVARCHAR(MAX)"
                }, new DmlfColumnRefExpression
                {
                    Column = new DmlfColumnRef
                    {
                        ColumnName = ColumnName,
                        Source = Table.CreateSource()
                    }
                });
            
            return new DmlfColumnRefExpression
            {
                Column = new DmlfColumnRef
                {
                    ColumnName = ColumnName,
                    Source = Table.CreateSource()
                }
            };
        }

        /// <summary>
        /// Example: Aggregate "SUM" wraps the column expression in a SUM call. "COUNT DISTINCT" is
        /// not a single function name, so it gets its own expression type.
        /// </summary>
        public DmlfExpression CreateResultExpression()
        {
            var xargs = CreateExpression();
            if (IsAggregate)
            {
                if (Aggregate == "COUNT DISTINCT")
                    xargs = new DmlfCountDistinctExpression(xargs);
                else
                    xargs = new DmlfFuncCallExpression(Aggregate, xargs);
            }
            return xargs;
        }

        public DmlfConditionBase JoinConditionCompiled

        {
            // Parses the text once against the column's CommonType, with a placeholder standing
            // for the column, and caches the result, even a null one. Empty text returns null
            // without parsing.
            get {
                if (string.IsNullOrEmpty(JoinConditionFilter))
                    return null;

                if (!_isParsedJoinCondition)
                {
                    _joinConditionCompiled =
                        FilterParserTool.ParseFilterExpression(CommonType, new DmlfPlaceholderExpression(), JoinConditionFilter);
                    _isParsedJoinCondition = true;
                }
                return _joinConditionCompiled;
            }
        }

        public DmlfConditionBase FilterAndJoinCondition
        {
            // Returns whichever condition exists alone; when both exist they are ANDed, with the
            // join condition first.
            get
            {
                var filter = FilterCondition;
                var join = JoinConditionCompiled;
                if (filter == null && join == null) return null;
                if (filter == null) return join;
                if (join == null) return filter;
                var and = new DmlfAndCondition();
                and.Conditions.Add(join);
                and.Conditions.Add(filter);
                return and;
            }
        }



        public bool IsAggregate => Aggregate != "---";

        public override DbTypeBase CommonType
        {
            get
            {
                // Columns without model information are typed as strings for filter parsing.
                if (_column == null)
                    return new DbTypeString();
                return _column.CommonType;
            }
        }

        #endregion

        #region Filter and join

        public bool HasReference => Computed != null && Computed.Joins.Any();

        [XmlElem]
        public string JoinConditionFilter
        {
            get { return _joinConditionFilter; }
            set
            {
                // Clearing the cache makes the next read of JoinConditionCompiled parse the new
                // text.
                _joinConditionFilter = value;
                _joinConditionCompiled = null;
                _isParsedJoinCondition = false;
                NotifyChanged("JoinConditionFilter");
                Subquery.AnalyseParameters();
            }
        }

        /// <summary>
        /// Resets the settings through their setters, so each raises notifications and refreshes
        /// the SQL; clearing IsOutput also requests a new output index. The aggregate is written to
        /// its field directly, skipping its notifications, and CustomExpression is left as is.
        /// </summary>
        public void ClearAll()
        {
            IsOutput = false;
            Alias = null;
            IsGrouped = false;
            SortOrder = 0;
            _aggregate = "---";
            JoinConditionFilter = "";
            UpdateExpression = "";
            TargetColumn = "";
            Filter = "";
        }

        #endregion


        [XmlElem]
        public string GroupFilter
        {
            get { return _groupFilter; }
            set
            {
                _groupFilter = value;
                NotifyChanged("GroupFilter");
                Subquery.ChangedSql();
                // The group filter text can introduce parameters, so they are reanalysed after the
                // SQL change.
                Subquery.AnalyseParameters();
            }
        }

        /// <summary>
        /// Refreshes the bindings that depend on computed state such as joins and filter validity.
        /// </summary>
        public void AfterRecompute()
        {
            NotifyChanged("HasFilter");
            NotifyChanged("HasReference");
            NotifyChanged("FilterBackgroundColor");
            NotifyChanged("IsFilterError");
        }

        public override void OnFilterChanged()
        {
            base.OnFilterChanged();
            // A filter change alters the SQL and may add or remove parameters.
            Subquery.ChangedSql();
            Subquery.AnalyseParameters();
        }

        public override void OnFilterUserChanged()
        {
            base.OnFilterUserChanged();
        }

        /// <summary>
        /// An explicit alias wins. Otherwise an aggregated column becomes, for example,
        /// "MAX(Price)" for MAX on Price, and a plain column keeps its name.
        /// </summary>
        public string ColumnAlias
        {
            get
            {
                if (!string.IsNullOrEmpty(Alias))
                    return Alias;
                else
                    if (IsAggregate) return Aggregate + "(" + ColumnName + ")";
                    else return ColumnName;
            }
        }

        public bool VisibleInList
        {
            get
            {
                // Output, alias, grouping, sort and aggregate settings count only in select
                // queries. The join condition counts only when the subquery shows it, the update
                // expression only in updates, the target column only in insert queries, and the
                // filter in any query.
                if (Subquery.IsSelect)
                {
                    if (IsOutput) return true;
                    if (!string.IsNullOrEmpty(Alias)) return true;
                    if (IsGrouped) return true;
                    if (SortOrder != 0) return true;
                    if (!string.IsNullOrEmpty(Aggregate) && Aggregate != "---") return true;
                }
                if(Subquery.ShowJoinCondition && !string.IsNullOrEmpty(JoinConditionFilter)) return true;
                if(Subquery.IsUpdate && !string.IsNullOrEmpty(UpdateExpression)) return true;
                if((Subquery.IsInsertIntoExisting || Subquery.IsInsertIntoNew) && !string.IsNullOrEmpty(TargetColumn)) return true;
                if (!string.IsNullOrEmpty(Filter)) return true;
                return false;
            }
        }

        /// <summary>
        /// Same checks as VisibleInList, but without regard to the query type or the join-condition
        /// display flag.
        /// </summary>
        public override bool IsSomethingAssigned
        {
            get
            {
                if (IsOutput) return true;
                if (!string.IsNullOrEmpty(Alias)) return true;
                if (IsGrouped) return true;
                if (SortOrder != 0) return true;
                if (!string.IsNullOrEmpty(Aggregate) && Aggregate != "---") return true;
                if(!string.IsNullOrEmpty(JoinConditionFilter)) return true;
                if (!string.IsNullOrEmpty(UpdateExpression)) return true;
                if (!string.IsNullOrEmpty(TargetColumn)) return true;
                if (!string.IsNullOrEmpty(Filter)) return true;
                return false;
            }
        }

        public void SelectAndShow()
        {
            Subquery.SelectedColumn = this;
            Subquery.ShowCurrentColumn();
        }
    }
}
