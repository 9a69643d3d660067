// Stand-in for the outside library System.Extension, which no package registry serves:
// a list that can record its changes and undo them back to an earlier version.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace System.Extension
{
    /// <summary>
    /// A list that raises <see cref="CollectionChanged"/> for every change and, while
    /// <see cref="HistoryEnabled"/> is set, records the changes so that <see cref="Rollback"/> can undo
    /// them. Take <see cref="Version"/> as a mark, and later roll back to it.
    /// </summary>
    public class HistoryCollection<T> : IList<T>, INotifyCollectionChanged
    {
        private enum ChangeKind
        {
            Add,
            Remove,
            Replace
        }

        /// <summary>One recorded change: enough to undo it.</summary>
        private struct Change
        {
            public ChangeKind Kind;
            public int Index;
            public T Item;
            public T OldItem;
        }

        private readonly List<T> _items = new List<T>();
        private readonly List<Change> _history = new List<Change>();
        private bool _isRollingBack;

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// When set, changes are recorded and can be undone with <see cref="Rollback"/>.
        /// </summary>
        public bool HistoryEnabled { get; set; }

        /// <summary>
        /// The number of recorded changes: a mark to pass to <see cref="Rollback"/> later.
        /// </summary>
        public int Version
        {
            get { return _history.Count; }
        }

        /// <summary>
        /// Undoes, newest first, every change recorded after <paramref name="version"/>, raising the
        /// Remove event for each undone addition and the Add event for each undone removal.
        /// </summary>
        public void Rollback(int version)
        {
            if (version < 0)
                version = 0;

            _isRollingBack = true;
            try
            {
                while (_history.Count > version)
                {
                    var change = _history[_history.Count - 1];
                    _history.RemoveAt(_history.Count - 1);

                    switch (change.Kind)
                    {
                        case ChangeKind.Add:
                            RemoveItem(change.Index);
                            break;
                        case ChangeKind.Remove:
                            InsertItem(change.Index, change.Item);
                            break;
                        case ChangeKind.Replace:
                            SetItem(change.Index, change.OldItem);
                            break;
                    }
                }
            }
            finally
            {
                _isRollingBack = false;
            }
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public T this[int index]
        {
            get { return _items[index]; }
            set { SetItem(index, value); }
        }

        public void Add(T item)
        {
            InsertItem(_items.Count, item);
        }

        public void Insert(int index, T item)
        {
            if (index < 0 || index > _items.Count)
                throw new ArgumentOutOfRangeException(nameof(index));

            InsertItem(index, item);
        }

        public bool Remove(T item)
        {
            var index = _items.IndexOf(item);
            if (index < 0)
                return false;

            RemoveItem(index);
            return true;
        }

        public void RemoveAt(int index)
        {
            if (index < 0 || index >= _items.Count)
                throw new ArgumentOutOfRangeException(nameof(index));

            RemoveItem(index);
        }

        /// <summary>
        /// Removes the items one by one from the last, raising a Remove event for each, so that the
        /// clearing is recorded and can be rolled back like any other removal.
        /// </summary>
        public void Clear()
        {
            for (var index = _items.Count - 1; index >= 0; index--)
                RemoveItem(index);
        }

        public bool Contains(T item)
        {
            return _items.Contains(item);
        }

        public int IndexOf(T item)
        {
            return _items.IndexOf(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            _items.CopyTo(array, arrayIndex);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private void InsertItem(int index, T item)
        {
            _items.Insert(index, item);
            Record(new Change { Kind = ChangeKind.Add, Index = index, Item = item });
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index));
        }

        private void RemoveItem(int index)
        {
            var item = _items[index];
            _items.RemoveAt(index);
            Record(new Change { Kind = ChangeKind.Remove, Index = index, Item = item });
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index));
        }

        private void SetItem(int index, T item)
        {
            var oldItem = _items[index];
            _items[index] = item;
            Record(new Change { Kind = ChangeKind.Replace, Index = index, Item = item, OldItem = oldItem });
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, item, oldItem, index));
        }

        private void Record(Change change)
        {
            if (HistoryEnabled && !_isRollingBack)
                _history.Add(change);
        }

        protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            CollectionChanged?.Invoke(this, e);
        }
    }
}
