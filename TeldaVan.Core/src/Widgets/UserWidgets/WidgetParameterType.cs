/*
 * Value types a user widget parameter may hold, including intervals.
 */
using System;

namespace TeldaVan.Core.Widgets.UserWidgets
{
	public enum WidgetParameterType
	{		
		Text, Integer, Boolean, DateTime, TimeInterval
	}
}
