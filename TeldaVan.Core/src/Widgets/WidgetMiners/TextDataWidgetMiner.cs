/*
 * Shows the text of selected grid cells as a widget. It considers only cell objects whose data is
 * already available. One cell shows its text directly; several cells are combined into one text
 * from the cells that hold a single line each.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Widgets.WidgetModels;
using System.Threading.Tasks;
using TeldaVan.Core.Widgets.UserWidgets;

namespace TeldaVan.Core.Widgets.WidgetMiners
{
	public class TextDataWidgetMiner : WidgetMinerBase
	{

		public override string GroupName
		{
			get
			{
				return "Cell data";
			}
		}

		public override string Image
		{
			get
			{
				return "/Images/textsmall.png";
			}
		}

		public override string Title
		{
			get
			{
				return "Text";
			}
		}

		public override Task<WidgetModel> LoadDataCore(List<AppObject> appobjs, List<WidgetParameterValue> parameters)
		{
			var cellobjs = appobjs.OfType<CellDataAppObject>().ToList();
			// Returns null when there are no cells or when any cell's data is still loading;
			// LoadIntoContainer then shows its no-data widget.
			if (!cellobjs.Any()) return Task.FromResult<WidgetModel>(null);
			if (cellobjs.Any(x => x.HasAsyncData)) return Task.FromResult<WidgetModel>(null);

			// With several cells, only those holding a single text line are kept, and each is
			// followed by a line break, so cells "a" and "b" give "a", newline, "b", newline.
			if (cellobjs.Count > 1)
			{
				var sellist = new List<CellDataAppObject>();
				var texts = new List<string>();
				var tbuffer = new StringBuilder();
				foreach(var c in cellobjs)
				{
					if (c.ContainsSingleTextLine())
					{
						var txt = c.GetTextData();
						tbuffer.AppendLine(txt);
						sellist.Add(c);
						texts.Add(txt);
					}
				}
				
				// Both the kept cells and their texts are passed along, in matching order.
				return Task.FromResult<WidgetModel>(new TextCellWidgetModel(tbuffer.ToString(), this, sellist, texts, appobjs));
			}

			// Reached only with exactly one cell, so Single cannot fail here.
			var cell = cellobjs.Single();
			return Task.FromResult<WidgetModel>(new TextCellWidgetModel(cell.GetTextData(), this, cell,appobjs));
		}

		public override bool AllowMultiple
		{
			get
			{
				return true;
			}
		}
	}
}
