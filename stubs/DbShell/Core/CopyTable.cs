// Stand-in for DbShell's CopyTable: copies the rows of a source into a target, through a column map or by column name or position.
using System;
using System.Collections.Generic;
using DbShell.Common;
using DbShell.Core.Utility;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.CommonDataLayer;

namespace DbShell.Core
{
	public class CopyTable : RunnableBase
	{
		public ITabularDataSource Source { get; set; }
		public ITabularDataTarget Target { get; set; }
		/// <summary>Output columns made from the source rows; empty = the source columns as they are.</summary>
		public List<IColumnMapping> ColumnMap { get; set; } = new List<IColumnMapping>();
		/// <summary>How the (mapped) columns meet the columns of an existing target.</summary>
		public TargetColumnMapMode TargetMapMode { get; set; }
		/// <summary>Empty the target before copying.</summary>
		public bool CleanTarget { get; set; }
		public bool AllowBulkCopy { get; set; }

		protected override void DoRun(IShellContext context)
		{
			if (Source == null || Target == null)
				throw new Exception("DBSH-00000 CopyTable: source or target is not defined");
			context.OutputMessage(String.Format("Copying {0} to {1}", context.Replace(Source.ToString()), context.Replace(Target.ToString())));
			using (ICdlReader input = Source.CreateReader(context))
			{
				ICdlReader reader = input;
				if (ColumnMap != null && ColumnMap.Count > 0)
					reader = new MappedReader(reader, ColumnMap, context);
				if (TargetMapMode == TargetColumnMapMode.ByPosition)
				{
					var format = Target.GetRowFormat(context);
					if (format != null)
					{
						// the n-th column goes to the target's n-th column
						var map = new List<IColumnMapping>();
						for (int i = 0; i < Math.Min(format.ColumnCount, reader.FieldCount); i++)
							map.Add(new MapColumn { Name = reader.GetName(i), OutputName = format.Columns[i].Name });
						reader = new MappedReader(reader, map, context);
					}
				}
				Target.WriteRows(reader, context, CleanTarget, AllowBulkCopy);
				if (reader != input)
					reader.Dispose();
			}
		}
	}
}
