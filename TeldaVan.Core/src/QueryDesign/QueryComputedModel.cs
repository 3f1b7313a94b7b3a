/*
 * Builds a computed view of a subquery design by wrapping each design table and merging tables
 * into connected graph components along design references. It also derives extra join references
 * from column filter conditions that name a column of another table. Logical components are then
 * analysed and leftover references are handed out to components. The constructor also edits the
 * design: it drops earlier computed references, removes design references whose computed form has
 * no column pairs, and adds back every reference that has no design reference. Finally it
 * broadcasts PlaceDesignerReferencesMessage. The analysis order matters, because unassigned
 * references are gathered only after filters have added their derived references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.DesignerTools;
using DbShell.Driver.Common.DmlFramework;
using GalaSoft.MvvmLight.Messaging;

namespace TeldaVan.Core.QueryDesign
{
    public class QueryComputedModel
    {
        public QueryDesignSubqueryModel BasedOn;
        public List<QueryComputedTable> Tables;
        public Dictionary<string, QueryComputedReference> References;
        public List<QueryComputedGraphComponent> Components;
        public List<QueryComputedReference> UnassignedReferences;
        public IEnumerable<QueryComputedColumn> Columns 
        {
            get 
            {
                return Tables.SelectMany(x => x.Columns);        
            } 
        }

        public List<QueryComputedLogicalComponent> AllLogicalComponents = new List<QueryComputedLogicalComponent>();
        
        public QueryComputedModel(QueryDesignSubqueryModel basedOn)
        {
            BasedOn = basedOn;
            // Each table starts in its own graph component. AnalyseComponents later merges these
            // components and drops the emptied ones from Components.
            Tables = BasedOn.Tables.Select(x => new QueryComputedTable(x)).ToList();
            Components = Tables.Select(x => new QueryComputedGraphComponent(x, this)).ToList();

            References = new Dictionary<string, QueryComputedReference>();

            // ToList copies the matches first, so Items can be changed inside the loop without
            // breaking the enumeration.
            foreach (var x in basedOn.Items.OfType<QueryDesignReference>().Where(x => x.JoinType == QueryDesignReferenceType.Computed).ToList())
                basedOn.Items.Remove(x);

            foreach (var r in basedOn.References)
            {
                // References is keyed by the sorted table-pair key. If two design references join
                // the same pair of tables, the later one overwrites the earlier one.
                var n = new QueryComputedReference(r.Table1.Computed, r.Table2.Computed, r);
                References[n.ComputedKey] = n;
            }

            AnalyseComponents();
            AnalyseFilters();
            AnalyseLogicalComponents();

            AnalyseUnassignedReferences();

            foreach (var r in basedOn.References)
                if (!r.Computed.Columns.Any())
                    basedOn.Items.Remove(r);
            
            // This covers the filter-derived references, whose BasedOn is null.
            foreach (var cr in References.Values.Where(x => x.BasedOn == null))
                basedOn.AddComputedReference(cr);

            Messenger.Default.Send(new PlaceDesignerReferencesMessage(basedOn));
        }
        void AnalyseUnassignedReferences()
        {
            // Filter-derived joins, links marked as logical separators and links that joined no
            // table (such as the one closing a cycle) count as unassigned until a component claims them.
            UnassignedReferences = new List<QueryComputedReference>(References.Values.Where(x => x.BasedOn == null || x.BasedOn.IsLogicalComponentSeparator || !Tables.Any(t => t.ParentReference == x)));

            // The reference list is passed to each component in turn, so an earlier component gets
            // the first chance to claim a reference.
            foreach (var x in Components)            
                x.TryAssignUnassignedReferences(UnassignedReferences);                
        }
        void AnalyseLogicalComponents()
        {

            foreach (var graphComponent in Components)
                graphComponent.AnalyseLogicalComponents();
            


        }
        void AnalyseComponents()
        {
            // connect components

            foreach (var x in References.Values.Where(x => x.BasedOn != null))
            {
                // If both tables already share a component, for example on the link that closes a
                // cycle, JoinComponents does nothing.
                JoinComponents(x.Table1, x.Table2);
                // This runs after the merge, so the reference lands in the combined component.
                x.Table1.GraphComponent.NativeReferences.Add(x);
            }

            // move primary table group to first position
            var pt = Components.FirstOrDefault(x => x.Tables.Any(y => y.BasedOn.IsPrimaryTable));
            // If no table is marked primary, the component order is left as it is.
            if (pt != null)
            {
                Components.Remove(pt);
                Components.Insert(0, pt);
            }
        }
        void JoinComponents(QueryComputedTable table1, QueryComputedTable table2)
        {
            var c1 = table1.GraphComponent;
            var c2 = table2.GraphComponent;

            if (c1 == c2)
                return;

            // Every table of c2 is moved into c1 and pointed back at c1. c2 is then dropped from
            // Components, so each table belongs to exactly one listed component.
            foreach (var x in c2.Tables)
            {
                x.GraphComponent = c1;
                c1.Tables.Add(x);
            }

            c1.NativeReferences.AddRange(c2.NativeReferences);


            Components.Remove(c2);
        }

        
        void AnalyseFilters()
        {
            foreach (var t in Tables)
            {
                foreach (var c in t.Columns)
                {
                    // Each column gets one ConditionType. None means there is no condition, or the
                    // condition names a column that cannot be found. Simple means the condition
                    // uses only parameters. Complex means it has several identifiers. Join means
                    // it names exactly one known column.
                    var fc = c.BasedOn.FilterAndJoinCondition;
                    if (fc == null)
                    {
                        c.ConditionType = QueryComputedColumnConditionType.None;
                        continue;
                    }

                    // detect join condition
                    var list = DmlfBase.ExtractNodes<DmlfSqlIdentifierExpression>(fc);
                    // All is true on an empty list, so a condition with no identifiers counts as
                    // Simple. Identifiers starting with "@" are treated as parameters.
                    if (list.All(x => x.Value.StartsWith("@")))
                    {
                        c.ConditionType = QueryComputedColumnConditionType.Simple;
                        continue;
                    }

                    // The count includes parameters. For example, a condition naming one column
                    // and one "@" parameter has two identifiers and is classed as Complex.
                    if (list.Count > 1)
                    {
                        c.ConditionType = QueryComputedColumnConditionType.Complex;
                        continue;
                    }

                    c.JoinColumn = FindColumn(list.Single().Value);
                    if (c.JoinColumn == null)
                    {
                        c.ConditionType = QueryComputedColumnConditionType.None;
                        continue;
                    }
                    
                    // The sorted key makes this reuse an existing reference between the two
                    // tables, including one taken from the design. Otherwise it registers a new
                    // reference that has no design reference.
                    var r = new QueryComputedReference(t, c.JoinColumn.Table, null);
                    c.ConditionType = QueryComputedColumnConditionType.Join;

                    if (References.ContainsKey(r.ComputedKey))
                        r = References[r.ComputedKey];
                    else
                        References[r.ComputedKey] = r;

                    r.Columns.Add(new QueryComputedPair(c, c.JoinColumn));
                }

            }
        }

        QueryComputedColumn FindColumn(string value)
        {
            
            // Searches every table and returns the first column whose FullSqlName is exactly equal
            // to the identifier text, using a case-sensitive match.
            return Columns.FirstOrDefault(x => x.BasedOn.FullSqlName == value);
        }

    }
}
