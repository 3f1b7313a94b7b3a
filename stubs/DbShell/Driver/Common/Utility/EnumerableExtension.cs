// Stand-in for DbShell's collection extension methods (delimited text, sorting, searching, swapping).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DbShell.Driver.Common.Utility
{
	public static class EnumerableExtension
	{
		public static string CreateDelimitedText<T>(this IEnumerable<T> items, string delimiter)
		{
			return String.Join(delimiter, items);
		}

		/// <summary>First item of type T, or default.</summary>
		public static T FirstWithType<T>(this IEnumerable items)
		{
			return items.OfType<T>().FirstOrDefault();
		}

		public static TValue Get<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, TValue defaultValue = default(TValue))
		{
			TValue res;
			if (key != null && dict.TryGetValue(key, out res))
				return res;
			return defaultValue;
		}

		/// <summary>Index of the first item matching the predicate, or -1.</summary>
		public static int IndexOfIf<T>(this IEnumerable<T> items, Func<T, bool> predicate)
		{
			int index = 0;
			foreach (var item in items)
			{
				if (predicate(item))
					return index;
				index++;
			}
			return -1;
		}

		public static void RemoveIf<T>(this IList<T> list, Func<T, bool> predicate)
		{
			for (int i = list.Count - 1; i >= 0; i--)
			{
				if (predicate(list[i]))
					list.RemoveAt(i);
			}
		}

		/// <summary>Swaps the items at the two positions; does nothing when one is out of range.</summary>
		public static void Exchange<T>(this IList<T> list, int index1, int index2)
		{
			if (index1 < 0 || index2 < 0 || index1 >= list.Count || index2 >= list.Count)
				return;
			var tmp = list[index1];
			list[index1] = list[index2];
			list[index2] = tmp;
		}

		/// <summary>Stable in-place sort by key.</summary>
		public static void SortByKey<T, TKey>(this List<T> list, Func<T, TKey> key)
		{
			var sorted = list.OrderBy(key).ToList();
			list.Clear();
			list.AddRange(sorted);
		}

		/// <summary>Stable in-place sort by key, descending.</summary>
		public static void SortByKeyDesc<T, TKey>(this List<T> list, Func<T, TKey> key)
		{
			var sorted = list.OrderByDescending(key).ToList();
			list.Clear();
			list.AddRange(sorted);
		}

		public static List<T> SortedByKey<T, TKey>(this IEnumerable<T> items, Func<T, TKey> key)
		{
			return items.OrderBy(key).ToList();
		}

		public static List<T> Sorted<T>(this IEnumerable<T> items)
		{
			return items.OrderBy(x => x).ToList();
		}
	}
}
