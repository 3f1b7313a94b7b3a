/*
 * Models one join line between two tables in a query designer subquery, keeping the join type and
 * mapping it to both how the line is drawn and the join type used in generated SQL. The
 * constructor wires two commands: one switches the join type from a string parameter, and the
 * other removes the join. Setting JoinType tells the parent model to refresh its SQL and raises
 * change notifications for every drawing property derived from it. Removing a join first clears
 * the join-condition filters its column pairs placed on their source columns, then takes the
 * reference out of the parent's items.
 */
using System.Collections.Generic;
using System;
using DbShell.Driver.Common.Utility;
using DbShell.Driver.Common.DmlFramework;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using TeldaVan.Core.DesignerTools;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.QueryDesign
{
    public class QueryDesignReference : DesignerReferenceBase
    {
        public QueryDesignTable Table1;
        public QueryDesignTable Table2;
        public readonly QueryDesignSubqueryModel Parent;
        /// <summary>
        /// Holds the column pairs of this join; ColumnsBase reads it, so it must be assigned before
        /// the designer asks for columns.
        /// </summary>
        public QueryComputedReference Computed;

        public System.Windows.Input.ICommand SetJoinTypeCommand { get; private set; }
        public System.Windows.Input.ICommand RemoveJoinCommand { get; private set; }

        public override List<DesignerReferenceColumnBase> ColumnsBase
        {
            // Builds a new list on every read, so callers can change the result without touching
            // Computed.Columns.
            get { return new List<DesignerReferenceColumnBase>(Computed.Columns); }
        }

        public override DesignerViewModelBase DesignerBase
        {
            get { return Parent; }
        }

        public QueryDesignReference(QueryDesignSubqueryModel parent)
        {
            this.Parent = parent;
            // The command parameter must be the name of a QueryDesignReferenceType member, for
            // example "Left". Execution is always allowed unless the current type is Computed and
            // both tables' Computed.GraphComponent are the same object.
            SetJoinTypeCommand = new RelayCommand(delegate(object p) { this.JoinType = (QueryDesignReferenceType)Enum.Parse(typeof(QueryDesignReferenceType), p.ToString()); }, delegate(object p) { return this.JoinType != QueryDesignReferenceType.Computed || !Object.ReferenceEquals(Table1.Computed.GraphComponent, Table2.Computed.GraphComponent); });
            RemoveJoinCommand = new RelayCommand(delegate(object p) { RemoveJoin(); });
        }

        void RemoveJoin()
        {
            // Filters are cleared before the reference leaves Parent.Items, so no source column
            // keeps a join filter once its join is gone.
            foreach (QueryComputedPair pair in Computed.Columns)
            {
                pair.ColWithFilter.BasedOn.JoinConditionFilter = null;
            }
            Parent.Items.Remove(this);
        }
        
        /// <summary>
        /// The setters use "as", so any table that is not a QueryDesignTable is stored as null.
        /// </summary>
        public override DesignerTableBase TableBase1 { get { return Table1; } set { Table1 = value as QueryDesignTable; } }
        public override DesignerTableBase TableBase2 { get { return Table2; } set { Table2 = value as QueryDesignTable; } }
        public override bool IsArrowVisible { get { return false; } }

        [XmlElem]
        public QueryDesignReferenceType JoinType
        {
            get { return _joinType; }
            // There is no equality check, so assigning the same value still triggers ChangedSql
            // and all the notifications.
            set
            {
                _joinType = value;
                Parent.ChangedSql();
                // StrokeThickness, JoinText and both dash arrays have no setters and are computed
                // from JoinType, so bound views only refresh because of these notifications; any
                // new derived property needs one here.
                NotifyChanged("JoinType");
                NotifyChanged("StrokeThickness");
                NotifyChanged("JoinText");
                NotifyChanged("StrokeDashArray");
                NotifyChanged("PolylineStrokeDashArray");
            }
        }
        private QueryDesignReferenceType _joinType;

        public bool IsTableJoin(QueryDesignTable t1, QueryDesignTable t2)
        {
            // Order does not matter: a join from A to B also matches the query (B, A).
            return (Table1 == t1 && Table2 == t2) || (Table1 == t2 && Table2 == t1);
        }

        public int StrokeThickness
        {
            get
            {
                switch (JoinType)
                {
                    // Only Inner and Inner1 get the thicker line of 2; every other type, including
                    // unknown values, gets 1.
                    case QueryDesignReferenceType.Inner: return 2;
                    case QueryDesignReferenceType.Inner1: return 2;
                    case QueryDesignReferenceType.Outer: return 1;
                    case QueryDesignReferenceType.Left: return 1;
                    case QueryDesignReferenceType.Right: return 1;
                    case QueryDesignReferenceType.WhereExist: return 1;
                    case QueryDesignReferenceType.WhereNotExist: return 1;
                    case QueryDesignReferenceType.Left1: return 1;
                    case QueryDesignReferenceType.Computed: return 1;
                    default: return 1;
                }
            }
        }

        public DoubleCollection PolylineStrokeDashArray
        {
            get
            {
                switch (JoinType)
                {
                    case QueryDesignReferenceType.Computed: return new DoubleCollection(new double[] { 1, 1 });
                    // The pattern {1, 0} has a zero gap, so the polyline is solid for every type
                    // except Computed.
                    default: return new DoubleCollection(new double[] { 1, 0 });
                }
            }
        }

        public DoubleCollection StrokeDashArray
        {
            get
            {
                switch (JoinType)
                {
                    case QueryDesignReferenceType.Inner: return new DoubleCollection(new double[] { 1, 0 });
                    case QueryDesignReferenceType.Inner1: return new DoubleCollection(new double[] { 1, 0 });
                    case QueryDesignReferenceType.Left: return new DoubleCollection(new double[] { 1, 0 });
                    case QueryDesignReferenceType.Left1: return new DoubleCollection(new double[] { 1, 0 });
                    case QueryDesignReferenceType.Right: return new DoubleCollection(new double[] { 1, 0 });
                    // WPF dash lengths are multiples of the stroke thickness, so {3, 3} draws
                    // three units of line, then three units of gap. The next pattern draws 3 on, 1
                    // off, 1 on, 2 off.
                    case QueryDesignReferenceType.Outer: return new DoubleCollection(new double[] { 3, 3 });
                    case QueryDesignReferenceType.WhereExist: return new DoubleCollection(new double[] { 3, 1,1,2 });
                    case QueryDesignReferenceType.WhereNotExist: return new DoubleCollection(new double[] { 3, 1, 1, 2 });
                    case QueryDesignReferenceType.Computed: return new DoubleCollection(new double[] { 1, 1 });
                    default: return new DoubleCollection(new double[] { 1 });
                }
            }
        }

        public string JoinText
        {
            get
            {
                switch (JoinType)
                {
                    case QueryDesignReferenceType.Inner: return "INNER";
                    // Inner1 and Left1 both show "TOP 1", so the label alone does not tell them
                    // apart; the stroke thickness does (2 versus 1).
                    case QueryDesignReferenceType.Inner1: return "TOP 1";
                    case QueryDesignReferenceType.Left: return "LEFT";
                    case QueryDesignReferenceType.Left1: return "TOP 1";
                    case QueryDesignReferenceType.Right: return "RIGHT";
                    case QueryDesignReferenceType.Outer: return "FULL";
                    case QueryDesignReferenceType.WhereExist: return "EXIST";
                    case QueryDesignReferenceType.WhereNotExist: return "NOTEX";
                    case QueryDesignReferenceType.Computed: return "TEST";
                    default: return "";
                }
            }
        }

        public DmlfJoinType DmlfJoinType
        {
            get
            {
                switch (JoinType)
                {
                    case QueryDesignReferenceType.Inner: return DmlfJoinType.Inner;
                    case QueryDesignReferenceType.Left: return DmlfJoinType.Left;
                    case QueryDesignReferenceType.Right: return DmlfJoinType.Right;
                    case QueryDesignReferenceType.Outer: return DmlfJoinType.Full;
                    // Inner1, Left1, WhereExist, WhereNotExist and Computed all fall back to an
                    // inner join here.
                    default: return DmlfJoinType.Inner;
                }
            }
        }
      
        public bool IsLogicalComponentSeparator
        {
            // True for exactly the four types whose label is not a plain SQL join keyword (TOP 1,
            // EXIST, NOTEX), leaving Inner, Left, Right, Outer and Computed as false.
            get { return JoinType == QueryDesignReferenceType.Left1 || JoinType == QueryDesignReferenceType.WhereNotExist || JoinType == QueryDesignReferenceType.WhereExist || JoinType == QueryDesignReferenceType.Inner1; }
        }
    }
}
