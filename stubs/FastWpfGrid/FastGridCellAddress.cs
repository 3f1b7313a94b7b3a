// Stand-in for FastWpfGrid's FastGridCellAddress: a model cell, a whole row or column (the other part null), or the grid header.
using System;

namespace FastWpfGrid
{
	public struct FastGridCellAddress : IEquatable<FastGridCellAddress>
	{
		public static readonly FastGridCellAddress Empty = new FastGridCellAddress();

		public FastGridCellAddress(int? row, int? column, bool isGridHeader = false)
		{
			Row = row;
			Column = column;
			IsGridHeader = isGridHeader;
		}

		public int? Row { get; private set; }

		public int? Column { get; private set; }

		public bool IsGridHeader { get; private set; }

		public bool IsCell
		{
			get { return Row.HasValue && Column.HasValue; }
		}

		public bool Equals(FastGridCellAddress other)
		{
			return Row == other.Row && Column == other.Column && IsGridHeader == other.IsGridHeader;
		}

		public override bool Equals(object obj)
		{
			return obj is FastGridCellAddress && Equals((FastGridCellAddress)obj);
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(Row, Column, IsGridHeader);
		}

		public static bool operator ==(FastGridCellAddress a, FastGridCellAddress b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(FastGridCellAddress a, FastGridCellAddress b)
		{
			return !a.Equals(b);
		}
	}
}
