using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace TeldaVan.Core.Utility
{
    /// <summary>
    /// Observable collection that keeps its items sorted by their default comparer; Add inserts
    /// each item at its sorted position, after any equal items.
    /// </summary>
    public class ObservableSortedList<T> : ObservableCollection<T>
    {
        protected override void InsertItem(int index, T item)
        {
            var comparer = Comparer<T>.Default;
            int lo = 0, hi = Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (comparer.Compare(this[mid], item) <= 0)
                    lo = mid + 1;
                else
                    hi = mid;
            }
            base.InsertItem(lo, item);
        }
    }
}
