// Stand-in for MyToolkit.Collections.ObservableCollectionView (MyToolkit is not served here):
// a live, filtered, optionally ordered and limited read-only view over a source list.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace MyToolkit.Collections
{
    public class ObservableCollectionView<T> : IList<T>, IList, IReadOnlyList<T>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        private readonly IList<T> _source;
        private readonly Func<T, bool> _filter;
        private readonly Func<T, object> _orderBy;
        private readonly bool _ascending;
        private readonly bool _trackItemChanges;
        private readonly HashSet<INotifyPropertyChanged> _tracked = new HashSet<INotifyPropertyChanged>();
        private List<T> _items = new List<T>();
        private int _limit;

        public ObservableCollectionView(IList<T> source, Func<T, bool> filter, Func<T, object> orderBy = null, bool ascending = true, bool trackItemChanges = false)
        {
            _source = source;
            _filter = filter;
            _orderBy = orderBy;
            _ascending = ascending;
            _trackItemChanges = trackItemChanges;

            if (source is INotifyCollectionChanged observable)
                observable.CollectionChanged += (s, e) => Refresh();

            Refresh();
        }

        /// <summary>The most items shown; 0 or less shows all.</summary>
        public int Limit
        {
            get => _limit;
            set
            {
                if (_limit == value)
                    return;
                _limit = value;
                Refresh();
            }
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Applies the filter, order and limit to the source again.</summary>
        public void Refresh()
        {
            if (_trackItemChanges)
                TrackItems();

            IEnumerable<T> items = _source.Where(i => _filter == null || _filter(i));
            if (_orderBy != null)
                items = _ascending ? items.OrderBy(_orderBy) : items.OrderByDescending(_orderBy);
            if (_limit > 0)
                items = items.Take(_limit);

            var list = items.ToList();
            if (list.SequenceEqual(_items))
                return;

            _items = list;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private void TrackItems()
        {
            var current = new HashSet<INotifyPropertyChanged>(_source.OfType<INotifyPropertyChanged>());
            foreach (var gone in _tracked.Where(i => !current.Contains(i)).ToList())
            {
                gone.PropertyChanged -= OnItemChanged;
                _tracked.Remove(gone);
            }
            foreach (var added in current.Where(i => _tracked.Add(i)))
                added.PropertyChanged += OnItemChanged;
        }

        private void OnItemChanged(object sender, PropertyChangedEventArgs e) => Refresh();

        public T this[int index] { get => _items[index]; set => throw new NotSupportedException(); }
        object IList.this[int index] { get => _items[index]; set => throw new NotSupportedException(); }

        public int Count => _items.Count;
        public bool IsReadOnly => true;
        bool IList.IsFixedSize => false;
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => this;

        public bool Contains(T item) => _items.Contains(item);
        bool IList.Contains(object value) => value is T t && Contains(t);
        public int IndexOf(T item) => _items.IndexOf(item);
        int IList.IndexOf(object value) => value is T t ? IndexOf(t) : -1;
        public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
        void ICollection.CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Add(T item) => throw new NotSupportedException();
        int IList.Add(object value) => throw new NotSupportedException();
        public void Clear() => throw new NotSupportedException();
        public void Insert(int index, T item) => throw new NotSupportedException();
        void IList.Insert(int index, object value) => throw new NotSupportedException();
        public bool Remove(T item) => throw new NotSupportedException();
        void IList.Remove(object value) => throw new NotSupportedException();
        public void RemoveAt(int index) => throw new NotSupportedException();
    }
}
