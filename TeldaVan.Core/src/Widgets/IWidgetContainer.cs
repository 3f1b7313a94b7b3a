/*
 * Holder of a widget model plus an optional loading timestamp.
 */
using TeldaVan.Core.Widgets.WidgetModels;
using System;

namespace TeldaVan.Core.Widgets
{
	public interface IWidgetContainer
	{
		WidgetModel Widget { get; set; }

        DateTime? LoadingWidgetTimestamp { get; set; }
	}
}
