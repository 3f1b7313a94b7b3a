// Stand-in for DbShell's ObjectExtension: null-safe ToString.
using System;

namespace DbShell.Driver.Common.Utility
{
	public static class ObjectExtension
	{
		/// <summary>ToString that gives null for null and DBNull.</summary>
		public static string SafeToString(this object value)
		{
			if (value == null || value is DBNull)
				return null;
			return value.ToString();
		}
	}
}
