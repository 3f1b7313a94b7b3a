// Stand-in for DbShell's NotImplementedError: exception carrying a DBSH error code.
using System;

namespace DbShell.Driver.Common.Utility
{
	public class NotImplementedError : NotImplementedException
	{
		public NotImplementedError(string code)
			: base("Not implemented (" + code + ")")
		{
		}
	}
}
