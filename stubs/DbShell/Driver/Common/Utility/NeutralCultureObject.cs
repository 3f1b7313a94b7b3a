// Stand-in for DbShell's NeutralCultureObject: a scope running with the invariant culture on the current thread.
using System;
using System.Globalization;
using System.Threading;

namespace DbShell.Driver.Common.Utility
{
	public class NeutralCultureObject : IDisposable
	{
		readonly CultureInfo _culture;
		readonly CultureInfo _uiCulture;

		public NeutralCultureObject()
		{
			_culture = Thread.CurrentThread.CurrentCulture;
			_uiCulture = Thread.CurrentThread.CurrentUICulture;
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
			Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
		}

		public void Dispose()
		{
			Thread.CurrentThread.CurrentCulture = _culture;
			Thread.CurrentThread.CurrentUICulture = _uiCulture;
		}
	}
}
