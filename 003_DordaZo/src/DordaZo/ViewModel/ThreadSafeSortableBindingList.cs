using System.Collections.Generic;
using System.ComponentModel;
using DordaZo.Extensions;

namespace DordaZo.ViewModel
{
    /// <summary>
    /// A BindingList that the grids can sort by column (through PropertyComparer) and whose
    /// changes are serialised by one lock, so a refresh from a worker thread cannot interleave
    /// with another one.
    /// </summary>
    public class ThreadSafeSortableBindingList<T> : BindingList<T>
    {
        private readonly object _sync = new object();
        private bool _isSorted;
        private ListSortDirection _sortDirection = ListSortDirection.Ascending;
        private PropertyDescriptor _sortProperty;

        public ThreadSafeSortableBindingList() : base() { }

        public ThreadSafeSortableBindingList(IList<T> list) : base(list) { }

        protected override bool SupportsSortingCore => true;
        protected override bool IsSortedCore => _isSorted;
        protected override ListSortDirection SortDirectionCore => _sortDirection;
        protected override PropertyDescriptor SortPropertyCore => _sortProperty;

        protected override void ApplySortCore(PropertyDescriptor prop, ListSortDirection direction)
        {
            lock (_sync)
            {
                if (Items is List<T> items)
                {
                    items.Sort(new PropertyComparer<T>(prop, direction));
                    _sortProperty = prop;
                    _sortDirection = direction;
                    _isSorted = true;
                }
            }
            OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        protected override void RemoveSortCore()
        {
            _isSorted = false;
            _sortProperty = null;
            _sortDirection = ListSortDirection.Ascending;
        }

        protected override void InsertItem(int index, T item)
        {
            lock (_sync) { base.InsertItem(index, item); }
        }

        protected override void RemoveItem(int index)
        {
            lock (_sync) { base.RemoveItem(index); }
        }

        protected override void SetItem(int index, T item)
        {
            lock (_sync) { base.SetItem(index, item); }
        }

        protected override void ClearItems()
        {
            lock (_sync) { base.ClearItems(); }
        }
    }
}
