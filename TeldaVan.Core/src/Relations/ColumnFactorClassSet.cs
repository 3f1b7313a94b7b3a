/*
 * Groups database columns into classes of columns connected by primary and foreign keys. First,
 * each primary-key column starts its own class. Then foreign keys and artificial references join
 * columns into the class of their referenced primary-key column, merging classes when both sides
 * already have one. View and portable-view columns are added to the class of the table column they
 * come from. Classes holds the live classes and ColumnToClass maps each member column to its
 * class. Portable views can be removed and added again without rebuilding the set.
 */
using System.Collections.Generic;
using System.Linq;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.AppObjects;

namespace TeldaVan.Core.Relations
{
	public class ColumnFactorClassSet
	{
		/// <summary>
		/// Merged-away classes are removed from this list, so it holds only classes that still have
		/// a mapping.
		/// </summary>
		public List<ColumnFactorClass> Classes = new List<ColumnFactorClass>();
		/// <summary>
		/// The keys are app objects built fresh on each lookup, so matching depends on
		/// ColumnAppObject's equality and hash code.
		/// </summary>
		public Dictionary<ColumnAppObject, ColumnFactorClass> ColumnToClass = new Dictionary<ColumnAppObject, ColumnFactorClass>();

		public ColumnFactorClassSet(DatabaseInfo database, IEnumerable<PortableViewAppObject> portableViews)
		{
            // All primary-key classes are created before any foreign key is joined, so a join
            // finds the referenced class whatever the table order.
            foreach (TableInfo tbl in database.Tables)
            {
                if (tbl.PrimaryKey != null)
                {
					for (int i = 0; i < tbl.PrimaryKey.Columns.Count; i++)
					{
						ColumnInfo pkcol = tbl.PrimaryKey.Columns[i].RefColumn;
						var cls = new ColumnFactorClass();
						Classes.Add(cls);
						var tblcol = new TableColumnAppObject(pkcol);	
						cls.Columns.Add(tblcol);
						cls.PrimaryColumn = tblcol;
						ColumnToClass[tblcol] = cls;
					}
                }
            }
            foreach(TableInfo tbl in database.Tables)
            {
				foreach (ForeignKeyInfo fk in tbl.ForeignKeys)
				{
					for (int i = 0; i < fk.Columns.Count; i++)
					{
						var fkcol = new TableColumnAppObject(fk.Columns[i].RefColumn);
						var pkcol = new TableColumnAppObject(fk.RefColumns[i].RefColumn);

						// Columns with an artificial reference skip their real foreign key here.
						// They are joined through JoinArtificialReference in the loop that
						// follows.
						if (!fkcol.HasArtificialReference)
							JoinColumnClasses(pkcol, fkcol);
					}
                }
                foreach(ColumnInfo col in tbl.Columns)
                {
                    JoinArtificialReference(new TableColumnAppObject(col));
                }
            }
            foreach(ViewInfo viewInfo in database.Views)
            {
                if (viewInfo.QueryInfo != null)
                {
                    var view = new ViewAppObject(viewInfo);
                    for(int i=0; i<viewInfo.QueryInfo.Columns.Count; i++)
                    {
                        var viewColumn = new ViewColumnAppObject(view, i);
                        // An artificial reference takes priority over tracing the view column back
                        // to a table column.
                        if (viewColumn.HasArtificialReference)
                            JoinArtificialReference(viewColumn);
                        else
                        {
                            var viewResultColumn = viewInfo.QueryInfo.Columns[i];

                            // Hidden result columns are not added to any class.
                            if (!viewResultColumn.IsHidden)
                            {
                                var origcol = viewResultColumn.FindOriginalColumn(database, null);
                                if (origcol != null)
                                {
                                    var tablecol = new TableColumnAppObject(origcol);
                                    var cls = GetFactorClass(tablecol);
                                    if (cls != null)
                                    {
										var viewcol = new ViewColumnAppObject(new ViewAppObject(viewInfo), i);
										cls.Columns.Add(viewcol);
										ColumnToClass[viewcol] = cls;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Portable views are added last because they attach to classes already built from
            // tables and views.
            foreach(var portableView in portableViews)
            {
                AddPortableView(database, portableView);
            }
		}

        private void JoinArtificialReference(ColumnAppObject colobj)
        {
            var aref = colobj.GetArtificialReference();
            if (aref == null)
                return;
            JoinColumnClasses(aref.PkColumn, aref.FkColumn);
        }

        /// <summary>
        /// Nothing happens unless the primary-key column already has a class. A referencing column
        /// whose target is not a key column stays unclassified. For example, if A.id is in class
        /// {A.id} and B.a_id in class {B.a_id}, joining them moves B.a_id into A.id's class and
        /// removes B's class.
        /// </summary>
        private void JoinColumnClasses(ColumnAppObject pkcolObj, ColumnAppObject fkcolObj)
        {
			if (pkcolObj != null && ColumnToClass.ContainsKey(pkcolObj))
			{
				var pkeyCls = ColumnToClass[pkcolObj];
				if (ColumnToClass.ContainsKey(fkcolObj))
				{
					var fkeyCls = ColumnToClass[fkcolObj];
					// Both columns are already in the same class, so there is nothing to merge.
					if (fkeyCls == pkeyCls)
						return;

					Classes.Remove(fkeyCls);
					foreach (var c in fkeyCls.Columns)
						pkeyCls.Columns.Add(c);
					foreach (var c in fkeyCls.Columns)
						ColumnToClass[c] = pkeyCls;
				}
				else
				{
					// A column without a class simply joins the primary-key column's class.
					pkeyCls.Columns.Add(fkcolObj);
					ColumnToClass[fkcolObj] = pkeyCls;
				}
			}
        }

        /// <summary>
        /// Only columns of the given portable view are removed. The classes themselves stay, even
        /// if that leaves them empty.
        /// </summary>
        public void RemovePortableView(PortableViewAppObject pview)
        {
            foreach (var cls in Classes)
            {
                var itemsToRemove = cls.Columns.Where(c => { var pc = c as PortableViewColumnAppObject; return pc != null && pc.PortableView == pview; }).ToList();
                foreach (var col in itemsToRemove)
                    ColumnToClass.Remove(col);
                foreach (var col in itemsToRemove)
                    cls.Columns.Remove(col);
            }
        }

        /// <summary>
        /// Returns early when the portable view has no result info. Hidden columns are skipped
        /// before the artificial-reference check.
        /// </summary>
        public void AddPortableView(DatabaseInfo database, PortableViewAppObject pview)
        {
            if (pview.ResultInfo == null)
                return;

            for (int i = 0; i < pview.ResultInfo.Columns.Count; i++)
            {
                var viewResultColumn = pview.ResultInfo.Columns[i];

                if (!viewResultColumn.IsHidden)
                {
                    var viewColumn = new PortableViewColumnAppObject(pview, i);
                    if (viewColumn.HasArtificialReference)
                        JoinArtificialReference(viewColumn);
                    else
                    {
						var origcol = viewResultColumn.FindOriginalColumn(database, null);
						if (origcol != null)
						{
							var tablecol = new TableColumnAppObject(origcol);
							var cls = GetFactorClass(tablecol);
							if (cls != null)
							{
								var viewcol = new PortableViewColumnAppObject(pview, i);
								cls.Columns.Add(viewcol);
								ColumnToClass[viewcol] = cls;
							}
						}
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for columns that belong to no class, such as columns that are not keys and
        /// are not linked to a key.
        /// </summary>
        public ColumnFactorClass GetFactorClass(ColumnAppObject column)
        {
			if (ColumnToClass.ContainsKey(column))
				return ColumnToClass[column];
            return null;
        }

		/// <summary>
		/// Removes every portable-view column from every class and from the map, but leaves table
		/// and view columns in place.
		/// </summary>
		public void RemoveAllPortableViews()
		{
			foreach (var cls in Classes)
			{
                var itemsToRemove = cls.Columns.Where(c => c is PortableViewColumnAppObject).ToList();
				foreach (var c in itemsToRemove)
					ColumnToClass.Remove(c);
				foreach (var c in itemsToRemove)
					cls.Columns.Remove(c);
			}
		}
	}
}
