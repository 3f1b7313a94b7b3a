/*
 * Designer parameter kinds, from undefined and auto to typed values.
 */
using System;

namespace TeldaVan.Core.DesignerTools
{
	public enum DesignerParameterType
	{
		Undefined,
		Number,
		Logical,
		String,
		DateTime,
		Interval,
		Auto,
	}
}
