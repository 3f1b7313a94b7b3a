/*
 * Internal match states with explicit values, plus an indexable diff list.
 */
using System;

namespace TeldaVan.Core.TextDiff
{
	enum DiffStatus
	{
		Matched = 1,
		NoMatch = -1,
		Unknown = -2
	}
	public interface IDiffList
	{
		int Count();
		IComparable GetByIndex(int index);
	}
}
