using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.Relations
{
	/// <summary>
	/// Model of the reference chooser: a tree that starts at the master and goes on to every table
	/// sharing a key column (factor class) with the table above; the chosen node gives the path.
	/// </summary>
	public class ChooseReferenceViewModel : ViewModelBase
	{
		/// <summary>
		/// A tree node: a table reached from its parent through Step.
		/// </summary>
		public class TableDataItem : ViewModelBase
		{
			List<TableDataItem> _children;
			bool _isExpanded;

			public TableDataItem Parent { get; set; }
			public TableDataAppObject Table { get; set; }
			public ReferenceColumnModel Step { get; set; }
			public bool IsSelected { get; set; }

			public bool IsExpanded
			{
				get { return _isExpanded; }
				set { _isExpanded = value; NotifyChanged("IsExpanded"); }
			}

			public string Text
			{
				get { return Step == null ? Table.ToString() : string.Format("{0} ({1} = {2})", Table, Step.FromColumn.ColumnName, Step.ToColumn.ColumnName); }
			}

			/// <summary>
			/// Built when first read (on expanding), as the graph of references may have cycles.
			/// </summary>
			public List<TableDataItem> Children
			{
				get
				{
					if (_children == null)
					{
						_children = new List<TableDataItem>();
						foreach (var col in Table.GetColumns())
						{
							var cls = col.FactorClass;
							if (cls == null) continue;
							foreach (var other in cls.Columns.Where(x => x.TableDataAppObject != Table))
							{
								_children.Add(new TableDataItem { Parent = this, Table = other.TableDataAppObject, Step = new ReferenceColumnModel { FromColumn = col, ToColumn = other } });
							}
						}
					}
					return _children;
				}
			}

			public List<ReferenceColumnModel> Path
			{
				get
				{
					var res = new List<ReferenceColumnModel>();
					for (var item = this; item.Step != null; item = item.Parent)
						res.Insert(0, item.Step);
					return res;
				}
			}
		}

		public List<TableDataItem> Items { get; private set; }

		public TableDataItem SelectedValue { get; set; }

		/// <summary>
		/// The path to the selected table; null when nothing below the master is selected.
		/// </summary>
		public List<ReferenceColumnModel> Result
		{
			get
			{
				if (SelectedValue == null || SelectedValue.Step == null)
					return null;
				return SelectedValue.Path;
			}
		}

		/// <summary>
		/// With a path given, the nodes along it are expanded and its end is selected.
		/// </summary>
		public ChooseReferenceViewModel(TableDataAppObject master, List<ReferenceColumnModel> path)
		{
			var root = new TableDataItem { Table = master, IsExpanded = true };
			Items = new List<TableDataItem> { root };
			var item = root;
			foreach (var step in path ?? new List<ReferenceColumnModel>())
			{
				item = item.Children.FirstOrDefault(x => x.Step.ToString() == step.ToString());
				if (item == null)
					return;
				item.IsExpanded = true;
			}
			if (item != root)
			{
				item.IsSelected = true;
				SelectedValue = item;
			}
		}
	}
}
