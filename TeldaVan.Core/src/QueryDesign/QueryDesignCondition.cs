/*
 * Models one node of the condition tree that the query designer edits. A node is either a group
 * (IsCompoud) whose child Conditions are combined by MultiMode, or a leaf that compares LeftExpr
 * with one or two right expressions through Operator. Every property setter raises a change
 * notification and calls Model.ChangedSql, so Model must be set before any setter runs. The
 * commands built in the constructor add, remove, wrap and unwrap nodes, and keep each child's
 * Parent in step with the Conditions collections. The tree round-trips through XML, and
 * CreateSqlCondition walks it recursively into a Dmlf condition, with disabled or empty parts
 * returned as null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Xml;
using TeldaVan.Core.Utility;

using DbShell.Driver.Common.DmlFramework;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.QueryDesign
{
    public class QueryDesignCondition : ViewModelBase
    {        
        /// <summary>
        /// Decides how a group's children combine and whether each one is negated;
        /// CreateSqlCondition reads it only when IsCompoud is true.
        /// </summary>
        MultiConditionMode _multiMode;

        [XmlElem]
        public MultiConditionMode MultiMode
        {
            get { return _multiMode; }
            set { _multiMode = value; NotifyChanged("MultiMode"); Model.ChangedSql(); }
        }

        string _leftExpr;

        [XmlElem]
        public string LeftExpr
        {
            get { return _leftExpr; }
            set { _leftExpr = value; NotifyChanged("LeftExpr"); Model.ChangedSql(); }
        }

        /// <summary>
        /// Defaults to true; a disabled node returns null from CreateSqlCondition, so its whole
        /// subtree drops out of the SQL.
        /// </summary>
        bool _isEnabled = true;
        [XmlElem]
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value; NotifyChanged("IsEnabled"); Model.ChangedSql(); }
        }

        /// <summary>
        /// Defaults to true, so a node built by the constructor alone is a group; AddCondition
        /// switches new children to leaves. The setter also refreshes the visibility flags, because
        /// IsRight1 and the others depend on it.
        /// </summary>
        bool _isCompoud = true;
        [XmlElem]
        public bool IsCompoud
        {
            get { return _isCompoud; }
            set { _isCompoud = value; NotifyChanged("IsCompoud"); ChangedVisibility(); Model.ChangedSql(); }
        }
        /// <summary>
        /// Child nodes whose Parent is this node. The collection has no XmlElem attribute and is
        /// written as nested Condition elements by SaveToXml instead.
        /// </summary>
        public ObservableCollection<QueryDesignCondition> Conditions { get; private set; }

        string _rightExpr1;
        [XmlElem]
        public string RightExpr1
        {
            get { return _rightExpr1; }
            set
            {
                _rightExpr1 = value;
                NotifyChanged("RightExpr1");
                Model.ChangedSql();
            }
        }

        string _rightExpr2;
        [XmlElem]
        public string RightExpr2
        {
            get { return _rightExpr2; }
            set
            {
                _rightExpr2 = value;
                NotifyChanged("RightExpr2");
                Model.ChangedSql();
            }
        }

        OperatorType _operator;
        [XmlElem]
        public OperatorType Operator
        {
            get { return _operator; }
            set { _operator = value; NotifyChanged("Operator"); ChangedVisibility(); Model.ChangedSql(); }
        }

        

        /// <summary>
        /// Re-raises notifications for the four derived flags so bound controls re-read them; the
        /// IsCompoud and Operator setters call it because those two inputs decide the flags.
        /// </summary>
        void ChangedVisibility()
        {
            NotifyChanged("IsRight1"); NotifyChanged("IsRight1DropDown"); NotifyChanged("IsRight2"); NotifyChanged("IsList");
        }

        /// <summary>
        /// Always false for a group; for a leaf, the operator's extension method decides. The three
        /// flags below follow the same pattern.
        /// </summary>
        public bool IsRight1 {
            get
            {
                if (IsCompoud) return false;
                return Operator.IsRight1();
            }
        }

        public bool IsRight1DropDown {
            get
            {
                if (IsCompoud) return false;
                return Operator.IsRight1DropDown();
            }
        }

        public bool IsRight2
        {
            get
            {
                if (IsCompoud) return false;
                return Operator.IsRight2();
            }
        }

        public bool IsList
        {
            get
            {
                if (IsCompoud) return false;
                return Operator.IsList();
            }
        }

        

        /// <summary>
        /// Builds a dotted position label. The root shows "..." and its children "1", "2" and so
        /// on. For the first child of the root's second child, Parent.ButtonText is "2", so the
        /// result is "2.1". The label is recomputed on each read through IndexOf, so it follows any
        /// reordering.
        /// </summary>
        public string ButtonText
        {
            get
            {
                if (Parent == null) return "...";
                var pbt = Parent.ButtonText;
                if (pbt == "...") return (Parent.Conditions.IndexOf(this) + 1).ToString();
                return pbt + "." + (Parent.Conditions.IndexOf(this) + 1);
            }
        }

        
        /// <summary>
        /// Passing a null parent makes a root node. The can-execute predicates allow adding only on
        /// groups, converting only on leaves, packing only on a group with exactly one child, and
        /// removing anywhere except the root.
        /// </summary>
        public QueryDesignCondition(QueryDesignSubqueryModel model, QueryDesignCondition parent)
        {
            Conditions = new ObservableCollection<QueryDesignCondition>();
            this.Parent = parent;
            this.Model = model;
            AddConditionCommand = new RelayCommand(p => AddCondition(), p => IsCompoud);
            ConvertToCompoudCommand = new RelayCommand(p => ConvertToCompoud(), p => !IsCompoud);
            PackCompoudConditionCommand = new RelayCommand(p => PackCompoudCondition(), p => IsCompoud && Conditions.Count == 1);
            RemoveConditionCommand = new RelayCommand(p => RemoveCondition(), p => Parent != null);
        }

        /// <summary>
        /// Detaches this node from its parent's collection; the node's own Parent reference is left
        /// as it was.
        /// </summary>
        private void RemoveCondition()
        {
            Parent.Conditions.Remove(this);
            Model.ChangedSql();
        }

        /// <summary>
        /// Undoes a group that holds a single child, reversing ConvertToCompoud.
        /// </summary>
        private void PackCompoudCondition()
        {
            // Only the operator and the three expressions are copied. MultiMode and IsEnabled of
            // this node are kept, and any MultiMode or IsEnabled of the child being packed is
            // lost. A child that is itself a group hands its children and MultiMode up instead.
            var packed = Conditions[0];
            // When the only child is itself a group, this node stays a group and adopts that
            // child's children directly, which removes one level of nesting.
            if (packed.IsCompoud)
            {
                // Takes a snapshot of the grandchildren, because clearing this node's collection
                // removes the packed node they were reached through.
                var moved = packed.Conditions.ToList();
                Conditions.Clear();
                MultiMode = packed.MultiMode;
                foreach (var m in moved)
                {
                    // Reparenting is needed so that ButtonText numbering and RemoveCondition act
                    // on the new parent rather than on the discarded node.
                    m.Parent = this;
                    Conditions.Add(m);
                }
                Model.ChangedSql();
                return;
            }
            // AssignFrom has to run before Clear, because Conditions[0] no longer exists
            // afterwards; IsCompoud is switched last so the node becomes a leaf that already holds
            // the copied values.
            AssignFrom(Conditions[0]);
            Conditions.Clear();
            IsCompoud = false;
            Model.ChangedSql();
        }

        /// <summary>
        /// Copies through the public setters, so each assignment raises its own notification and
        /// calls ChangedSql. MultiMode, IsEnabled, IsCompoud and the children are not copied.
        /// </summary>
        private void AssignFrom(QueryDesignCondition src)
        {
            Operator = src.Operator;
            LeftExpr = src.LeftExpr;
            RightExpr1 = src.RightExpr1;
            RightExpr2 = src.RightExpr2;
        }

        /// <summary>
        /// Wraps this node's comparison in a new group. A new child receives this node's operator
        /// and expressions; this node keeps its own copies, which are ignored while IsCompoud is
        /// true.
        /// </summary>
        private void ConvertToCompoud()
        {
            var child = new QueryDesignCondition(Model, this);
            child.AssignFrom(this);
            Conditions.Add(child);

            IsCompoud = true;

            Model.ChangedSql();
        }

        /// <summary>
        /// The initializer sets IsCompoud to false because the constructor default would otherwise
        /// make the new child a group.
        /// </summary>
        private void AddCondition()
        {
            Conditions.Add(new QueryDesignCondition(Model, this) { IsCompoud = false });

            Model.ChangedSql();
        }


        public ICommand AddConditionCommand { get; private set; }
        public ICommand ConvertToCompoudCommand { get; private set; }
        public ICommand PackCompoudConditionCommand { get; private set; }
        public ICommand RemoveConditionCommand { get; private set; }

        /// <summary>
        /// Null only at the root; ButtonText and the RemoveCondition can-execute check both depend
        /// on that.
        /// </summary>
        public QueryDesignCondition Parent { get; private set; }
        public QueryDesignSubqueryModel Model { get; private set; }


        /// <summary>
        /// XmlTool writes the XmlElem properties onto the element, then each child is saved
        /// recursively into its own nested "Condition" element, in collection order.
        /// </summary>
        public void SaveToXml(XmlElement xml)
        {
            XmlTool.SaveProperties(this, xml);
            foreach (var ch in Conditions)
            {
                ch.SaveToXml(XmlTool.AddChild(xml, "Condition"));
            }
        }

        /// <summary>
        /// Mirrors SaveToXml. Children are built with this node as parent and the same Model, and
        /// are appended to the existing Conditions. SelectNodes("Condition") matches only direct
        /// child elements.
        /// </summary>
        public void LoadFromXml(XmlElement xml)
        {
            XmlTool.LoadProperties(this, xml);
            foreach (XmlElement xchild in xml.SelectNodes("Condition"))
            {
                var child = new QueryDesignCondition(Model, this);
                child.LoadFromXml(xchild);
                Conditions.Add(child);
            }
        }

        /// <summary>
        /// A null result means the node adds no constraint. For groups, for example,
        /// AllMustNotMatch over children A and B gives NOT A AND NOT B, while AnyMustNotMatch gives
        /// NOT A OR NOT B.
        /// </summary>
        public DmlfConditionBase CreateSqlCondition()
        {
            if (!IsEnabled) return null;
            if (IsCompoud)
            {
                DmlfCompoudCondition cmp;
                bool negate;
                switch (MultiMode)
                {
                    case MultiConditionMode.AllMustMatch:
                        cmp = new DmlfAndCondition();
                        negate = false;
                        break;
                    case MultiConditionMode.AnyMustMatch:
                        cmp = new DmlfOrCondition();
                        negate = false;
                        break;
                    case MultiConditionMode.AllMustNotMatch:
                        cmp = new DmlfAndCondition();
                        negate = true;
                        break;
                    case MultiConditionMode.AnyMustNotMatch:
                        cmp = new DmlfOrCondition();
                        negate = true;
                        break;
                    default:
                        // A MultiMode value outside the four cases makes the whole group
                        // contribute nothing.
                        return null;
                }

                foreach (var ch in Conditions)
                {
                    var res = ch.CreateSqlCondition();
                    // Children that return null (disabled nodes, empty groups, unhandled
                    // operators) are skipped, so a group whose children all drop out returns null
                    // below rather than an empty AND or OR.
                    if (res != null)
                    {
                        if (negate)
                            res = new DmlfNotCondition() { Expr = res };
                        cmp.Conditions.Add(res);
                    }                    
                }

                if (cmp.Conditions.Count == 0) return null;

                return cmp;
            }

            // Binary comparisons pass LeftExpr and RightExpr1 through GetExpression. IsNull and
            // IsNotNull use only LeftExpr, and Between takes RightExpr1 as the lower bound and
            // RightExpr2 as the upper bound.
            switch (Operator)
            {
                case OperatorType.Equal:
                    return new DmlfEqualCondition()
                    {
                        LeftExpr = GetExpression(LeftExpr),
                        RightExpr = GetExpression(RightExpr1),
                    };
                case OperatorType.NotEqual:
                    return new DmlfNotEqualCondition()
                    {
                        LeftExpr = GetExpression(LeftExpr),
                        RightExpr = GetExpression(RightExpr1),
                    };
                case OperatorType.Greater:
                    return new DmlfGreaterCondition()
                    {
                        LeftExpr = GetExpression(LeftExpr),
                        RightExpr = GetExpression(RightExpr1),
                    };
                case OperatorType.GreaterOrEqual:
                    return new DmlfGreaterEqualCondition()
                    {
                        LeftExpr = GetExpression(LeftExpr),
                        RightExpr = GetExpression(RightExpr1),
                    };
                case OperatorType.Less:
                    return new DmlfLessCondition()
                    {
                        LeftExpr = GetExpression(LeftExpr),
                        RightExpr = GetExpression(RightExpr1),
                    };
                case OperatorType.LessOrEqual:
                    return new DmlfLessEqualCondition()
                    {
                        LeftExpr = GetExpression(LeftExpr),
                        RightExpr = GetExpression(RightExpr1),
                    };
                case OperatorType.Like:
                    return new DmlfLikeCondition()
                    {
                        LeftExpr = GetExpression(LeftExpr),
                        RightExpr = GetExpression(RightExpr1),
                    };
                case OperatorType.NotLike:
                    return new DmlfNotLikeCondition()
                    {
                        LeftExpr = GetExpression(LeftExpr),
                        RightExpr = GetExpression(RightExpr1),
                    };
                case OperatorType.In:
                    return new DmlfInCondition()
                    {
                        LeftExpr = GetExpression(LeftExpr),
                        RightExpr = GetExpression(RightExpr1),
                    };
                case OperatorType.NotIn:
                    return new DmlfNotInCondition()
                    {
                        LeftExpr = GetExpression(LeftExpr),
                        RightExpr = GetExpression(RightExpr1),
                    };
                case OperatorType.IsNull:
                    return new DmlfIsNullCondition()
                    {
                        Expr = GetExpression(LeftExpr),
                    };
                case OperatorType.IsNotNull:
                    return new DmlfIsNotNullCondition()
                    {
                        Expr = GetExpression(LeftExpr),
                    };
                case OperatorType.Between:
                    return new DmlfBetweenCondition()
                    {
                        Expr = GetExpression(LeftExpr),
                        LowerBound = GetExpression(RightExpr1),
                        UpperBound = GetExpression(RightExpr2),
                    };
                case OperatorType.NotBetween:
                    return new DmlfNotBetweenCondition()
                    {
                        Expr = GetExpression(LeftExpr),
                        LowerBound = GetExpression(RightExpr1),
                        UpperBound = GetExpression(RightExpr2),
                    };
                // RightExpr1 becomes a string literal without going through GetExpression, so
                // column names and quoted SQL are not recognized here; "abc" becomes "%abc%", and
                // a null value gives "%%".
                case OperatorType.Constains:
                    return new DmlfLikeCondition()
                    {
                        LeftExpr = GetExpression(LeftExpr),
                        RightExpr = new DmlfStringExpression()
                        {
                            Value = "%" + RightExpr1 + "%"
                        }
                    };

                case OperatorType.DoesNotContain:
                    return new DmlfNotLikeCondition()
                    {
                        LeftExpr = GetExpression(LeftExpr),
                        RightExpr = new DmlfStringExpression()
                        {
                            Value = "%" + RightExpr1 + "%"
                        }
                    };
                // The list operators OR together equalities or LIKE matches, and AND together
                // inequalities or NOT LIKE matches, one for each line of RightExpr1.
                case OperatorType.IsOneOf:
                    return BuildListCondition(new DmlfOrCondition(), (a,b) => new DmlfEqualCondition() { LeftExpr = a, RightExpr = new DmlfStringExpression() { Value = b } });
                case OperatorType.IsNotOneOf:
                    return BuildListCondition(new DmlfAndCondition(), (a, b) => new DmlfNotEqualCondition() { LeftExpr = a, RightExpr = new DmlfStringExpression() { Value = b } });
                case OperatorType.ContainsOneOf:
                    return BuildListCondition(new DmlfOrCondition(), (a, b) => new DmlfLikeCondition() { LeftExpr = a, RightExpr = new DmlfStringExpression() { Value = "%" + b + "%" } });
                case OperatorType.DoesNotContainOneOf:
                    return BuildListCondition(new DmlfAndCondition(), (a, b) => new DmlfNotLikeCondition() { LeftExpr = a, RightExpr = new DmlfStringExpression() { Value = "%" + b + "%" } });
            }
            // Any operator not listed above gives no condition.
            return null;
        }

        /// <summary>
        /// RightExpr1 holds one value per line. Splitting on '\n' and trimming removes trailing
        /// '\r' and spaces, and blank items are skipped. For example, "a\r\n\r\n b" yields "a", ""
        /// and "b", which become two element conditions that share one left expression object.
        /// Returns null if no items remain.
        /// </summary>
        private DmlfConditionBase BuildListCondition(DmlfCompoudCondition cond, Func<DmlfExpression, string, DmlfConditionBase> elemCond)
        {
            if (string.IsNullOrWhiteSpace(RightExpr1)) return null;
            var leftExpr = GetExpression(LeftExpr);
            foreach(var item in RightExpr1.Split('\n').Select(x => x.Trim()))
            {                
                if (string.IsNullOrEmpty(item)) continue;
                cond.Conditions.Add(elemCond(leftExpr, item));
            }

            if (cond.Conditions.Count == 0) 
                return null;

            return cond;
        }

        /// <summary>
        /// Resolves in priority order: null becomes an empty string literal, then a matching model
        /// column wins, then a leading quote or parenthesis is taken as raw SQL, and anything else
        /// becomes a string literal. For example, "(SELECT 1)" passes through as raw SQL, while
        /// abc, if no column has that name, becomes the literal 'abc'.
        /// </summary>
        private DmlfExpression GetExpression(string expr)
        {
            if (expr == null) return new DmlfStringExpression() { Value = "" };
            var col = Model.FindColumn(expr);
            if (col != null) return col.CreateExpression();
            if (expr.StartsWith("'")) return new DmlfSqlValueExpression() { Value = expr };
            if (expr.StartsWith("(")) return new DmlfSqlValueExpression() { Value = expr };
            return new DmlfStringExpression() { Value = expr };
        }

        /// <summary>
        /// Appends each distinct column that is named exactly by any of the three expressions
        /// anywhere in the subtree. Disabled nodes and fields the operator ignores, such as
        /// RightExpr2 for Equal, are included too.
        /// </summary>
        public void GetUsedColumns(List<QueryDesignColumn> res)
        {
            var lc = Model.FindColumn(LeftExpr);
            var r1 = Model.FindColumn(RightExpr1);
            var r2 = Model.FindColumn(RightExpr2);
            if (lc != null && !res.Contains(lc)) res.Add(lc);
            if (r1 != null && !res.Contains(r1)) res.Add(r1);
            if (r2 != null && !res.Contains(r2)) res.Add(r2);
            foreach (var ch in Conditions) ch.GetUsedColumns(res);
        }

        /// <summary>
        /// Renames, through the whole subtree, any expression that exactly matches a key. The null
        /// checks matter because Dictionary.ContainsKey throws on a null key, and each rename goes
        /// through a setter that calls ChangedSql.
        /// </summary>
        public void MapNames(Dictionary<string, string> map)
        {
            if (LeftExpr != null && map.ContainsKey(LeftExpr))
                LeftExpr = map[LeftExpr];
            if (RightExpr1 != null && map.ContainsKey(RightExpr1))
                RightExpr1 = map[RightExpr1];
            if (RightExpr2 != null && map.ContainsKey(RightExpr2))
                RightExpr2 = map[RightExpr2];
            foreach (var ch in Conditions) ch.MapNames(map);
        }
    }
}
