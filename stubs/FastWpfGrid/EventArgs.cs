// Stand-in for FastWpfGrid's event arguments and the rows a grid holds on to.
using System;
using System.Collections.Generic;

namespace FastWpfGrid
{
	public class ColumnClickEventArgs : EventArgs
	{
		public ColumnClickEventArgs(int column)
		{
			Column = column;
		}

		public int Column { get; private set; }

		/// <summary>
		/// Set by a handler that has dealt with the click.
		/// </summary>
		public bool Handled { get; set; }
	}

	public class SelectionChangedEventArgs : EventArgs
	{
		public SelectionChangedEventArgs(bool isInvokedByUser)
		{
			IsInvokedByUser = isInvokedByUser;
		}

		/// <summary>
		/// True when the selection changed by mouse or keyboard, false when code changed it.
		/// </summary>
		public bool IsInvokedByUser { get; private set; }
	}

	/// <summary>
	/// Model rows a grid still uses: those scrolled into view, frozen, or having a selected cell.
	/// </summary>
	public class ActiveRowsInfo
	{
		public ActiveRowsInfo()
		{
			ScrollVisible = new HashSet<int>();
			Frozen = new HashSet<int>();
			Selected = new HashSet<int>();
		}

		public HashSet<int> ScrollVisible { get; private set; }

		public HashSet<int> Frozen { get; private set; }

		public HashSet<int> Selected { get; private set; }
	}
}
