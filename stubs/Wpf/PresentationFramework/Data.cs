// Runtime-only stand-in for WPF (PresentationFramework) under Mono, which has no WPF: the default
// collection view over a list, with the filter and sort the view models read back (one shared view
// per source collection, as WPF keeps it). Never referenced at compile time; see
// PresentationFramework.csproj.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace System.Windows.Data
{
    public class CollectionViewSource
    {
        private static readonly ConditionalWeakTable<object, CollectionView> s_views = new();

        /// <summary>
        /// A null source, or one that is not a collection, throws here, where WPF returns null.
        /// </summary>
        public static ICollectionView GetDefaultView(object source) =>
            s_views.GetValue(source, key => new CollectionView((IEnumerable)key));
    }

    public class CollectionView : ICollectionView
    {
        private int _deferLevel;

        public CollectionView(IEnumerable collection)
        {
            SourceCollection = collection;
            if (collection is INotifyCollectionChanged changing)
                changing.CollectionChanged += (_, _) => Refresh();
        }

        public IEnumerable SourceCollection { get; }
        public Predicate<object>? Filter { get; set; }
        public SortDescriptionCollection SortDescriptions { get; } = new();
        public ObservableCollection<GroupDescription> GroupDescriptions { get; } = new();
        public ReadOnlyObservableCollection<object>? Groups => null;
        public CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;
        public bool CanFilter => true;
        public bool CanSort => true;
        /// <summary>
        /// No grouping is done: GroupDescriptions are never read and Groups stays null, unlike
        /// WPF's list views, which group.
        /// </summary>
        public bool CanGroup => false;
        public int Count => Items().Count();
        public bool IsEmpty => !Items().Any();
        public object? CurrentItem => null;
        public int CurrentPosition => -1;
        public bool IsCurrentAfterLast => false;
        public bool IsCurrentBeforeFirst => true;

        public event NotifyCollectionChangedEventHandler? CollectionChanged;
        public event EventHandler? CurrentChanged;
        public event CurrentChangingEventHandler? CurrentChanging;

        public bool Contains(object item) => Items().Contains(item);

        public IDisposable DeferRefresh()
        {
            _deferLevel++;
            return new Deferral(this);
        }

        public void Refresh()
        {
            if (_deferLevel == 0)
                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// No item is ever current and no move succeeds, where a WPF list view starts on its first
        /// item.
        /// </summary>
        public bool MoveCurrentTo(object item) => false;
        public bool MoveCurrentToFirst() => false;
        public bool MoveCurrentToLast() => false;
        public bool MoveCurrentToNext() => false;
        public bool MoveCurrentToPrevious() => false;
        public bool MoveCurrentToPosition(int position) => false;

        public IEnumerator GetEnumerator() => Items().GetEnumerator();

        /// <summary>The source items that pass the filter, in the order of the sort descriptions.</summary>
        private IEnumerable<object> Items()
        {
            var items = SourceCollection.Cast<object>().Where(item => Filter == null || Filter(item));
            IOrderedEnumerable<object>? sorted = null;
            foreach (var sort in SortDescriptions)
            {
                // Keys come from a single property name read by reflection, so a dotted path sorts
                // as null, unlike WPF.
                Func<object, object?> key = item => item.GetType().GetProperty(sort.PropertyName)?.GetValue(item);
                sorted = sort.Direction == ListSortDirection.Ascending
                    ? sorted == null ? items.OrderBy(key, Comparer<object?>.Default) : sorted.ThenBy(key, Comparer<object?>.Default)
                    : sorted == null ? items.OrderByDescending(key, Comparer<object?>.Default) : sorted.ThenByDescending(key, Comparer<object?>.Default);
            }
            return (sorted ?? items).ToList();
        }

        private sealed class Deferral : IDisposable
        {
            private CollectionView? _view;

            public Deferral(CollectionView view) => _view = view;

            public void Dispose()
            {
                if (_view == null)
                    return;
                _view._deferLevel--;
                _view.Refresh();
                _view = null;
            }
        }
    }
}
