/*
 * Keeps a live summary of a cargo collection for display: overall and loaded totals of count,
 * area, volume and weight, sorted lists of distinct values for filters, and groups of cargo by
 * block name. It subscribes to the collection and to each item's PropertyChanged. Changes to
 * Loaded or to a dimension recompute the totals at once and raise CountersChanged. Changes to
 * port, reference, stackable, deck option or block name only mark a list kind as pending and
 * restart a 300 ms DispatcherTimer, whose tick rebuilds the pending lists and raises
 * MemberListsChanged. A TaskCompletionSource tracks whether a rebuild is outstanding, so callers
 * can await WaitUntilMemberListsStableAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using NorvoDex.Core.Models.Cargo;
using NorvoDex.Plugin.Services.Abstraction;
using static NorvoDex.Rhino.Utils.Logger;

namespace NorvoDex.Plugin.Services
{
    public sealed class DataProvider : IDisposable, IDataProvider
    {
        /// <summary>
        /// These cached sums are written only by RecalcCargoSummary, so they reflect the collection
        /// as of the last recalculation.
        /// </summary>
        private int _loaded;
        private double _totalArea;
        private double _totalVolume;
        private double _totalWeight;
        private double _loadedArea;
        private double _loadedVolume;
        private double _loadedWeight;
        private bool _disposed;

        public ObservableCollection<SpecialCargo> Cargos { get; }
        public int Total => Cargos.Count;
        public int Loaded => _loaded;
        /// <summary>
        /// Derived from the live count and the cached loaded count, e.g. Total 10 and Loaded 4 give
        /// 6.
        /// </summary>
        public int Unloaded => Total - Loaded;
        public double TotalArea => _totalArea;
        public double TotalVolume => _totalVolume;
        public double TotalWeight => _totalWeight;
        public double LoadedArea => _loadedArea;
        public double LoadedVolume => _loadedVolume;
        public double LoadedWeight => _loadedWeight;
        /// <summary>
        /// Difference of two cached sums, e.g. TotalArea 120 and LoadedArea 45 give 75.
        /// </summary>
        public double UnloadedArea => TotalArea - LoadedArea;
        public double UnloadedVolume => TotalVolume - LoadedVolume;
        public double UnloadedWeight => TotalWeight - LoadedWeight;


        public event Action CountersChanged;
        public event Action MemberListsChanged;


        public DataProvider()
            : this(new ObservableCollection<SpecialCargo>())
        {
        }

        /// <summary>
        /// Builds the totals, lists and groups synchronously rather than through the timer, so they
        /// are valid as soon as construction returns and the stability task stays completed.
        /// </summary>
        public DataProvider(ObservableCollection<SpecialCargo> cargos)
        {
            Cargos = cargos ?? throw new ArgumentNullException(nameof(cargos));
            Cargos.CollectionChanged += OnCargosChanged;
            foreach (var c in Cargos)
                c.PropertyChanged += OnCargoPropertyChanged;

            _listsDebounceTimer.Tick += OnListsDebounceTick;

            RecalcCargoSummary();
            RebuildListsAll();
            RebuildGroups();
        }

        /// <summary>
        /// Handlers are detached before the swap so that Clear and each Add do not trigger
        /// OnCargosChanged. Clear raises a Reset event without OldItems, so the per-item handlers
        /// could not be removed from that event.
        /// </summary>
        public void ReplaceCargos(IEnumerable<SpecialCargo> cargos)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(DataProvider));
            if (cargos == null)
                throw new ArgumentNullException(nameof(cargos));

            // Snapshotting enumerates the input once and validates every item before anything is
            // mutated. It also lets the caller pass Cargos itself, which Clear would otherwise
            // empty mid-enumeration.
            var originalCargos = cargos.ToArray();
            if (originalCargos.Any(cargo => cargo == null))
                throw new ArgumentException("Cargo items cannot be null.");

            Cargos.CollectionChanged -= OnCargosChanged;
            foreach (var cargo in Cargos)
                cargo.PropertyChanged -= OnCargoPropertyChanged;

            // The finally block reattaches handlers to whatever items ended up in Cargos, so the
            // totals stay consistent with the collection even if an Add throws.
            try
            {
                Cargos.Clear();
                foreach (var cargo in originalCargos)
                    Cargos.Add(cargo);
            }
            finally
            {
                foreach (var cargo in Cargos)
                    cargo.PropertyChanged += OnCargoPropertyChanged;
                Cargos.CollectionChanged += OnCargosChanged;

                RecalcCargoSummary();
                // Queuing ListType.All is enough, because the tick's All branch rebuilds the
                // groups as well.
                DebounceMemberLists(ListType.All);
                CountersChanged?.Invoke();
            }
        }


        public ObservableCollection<SpecialCargoGroup> CargoGroups { get; } = new ObservableCollection<SpecialCargoGroup>();
        public ObservableCollection<string> PortOfLoading { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> PortOfDes { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> PortRef { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> AllCargoStackable { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> AllCargoDeckOption { get; } = new ObservableCollection<string>();


        private readonly DispatcherTimer _listsDebounceTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(300)
        };

        /// <summary>
        /// A set, so repeated changes of the same kind within one debounce window collapse into a
        /// single rebuild.
        /// </summary>
        private readonly HashSet<ListType> _pendingLists = new HashSet<ListType>();
        /// <summary>
        /// Starts completed, so waiting before any change has been queued returns immediately.
        /// </summary>
        private TaskCompletionSource<bool> _memberListsStableTcs = CreateCompletedTask();

        /// <summary>
        /// Returns the task of the current build. A later burst creates a new source, so a caller
        /// already waiting is released at the end of the burst it observed.
        /// </summary>
        public Task WaitUntilMemberListsStableAsync(CancellationToken cancellationToken = default)
        {
            if (IsMemberListsSettled())
                return Task.CompletedTask;

            var waitTask = _memberListsStableTcs.Task;
            if (waitTask.IsCompleted)
                return Task.CompletedTask;
            // With a token that cannot be cancelled, the raw task is returned and no wrapper is
            // allocated.
            if (!cancellationToken.CanBeCanceled)
                return waitTask;

            return WaitTaskWithCancellationAsync(waitTask, cancellationToken);
        }

        /// <summary>
        /// Added items are subscribed and removed items unsubscribed. All lists and the groups are
        /// then queued for rebuild.
        /// </summary>
        private void OnCargosChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (_disposed)
                return;

            if (e.NewItems != null)
                foreach (SpecialCargo c in e.NewItems)
                    c.PropertyChanged += OnCargoPropertyChanged;

            if (e.OldItems != null)
                foreach (SpecialCargo c in e.OldItems)
                    c.PropertyChanged -= OnCargoPropertyChanged;

            RecalcCargoSummary();
            CountersChanged?.Invoke();

            DebounceMemberLists(ListType.All);
            DebounceMemberLists(ListType.Groups);
        }


        private void OnCargoPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_disposed)
                return;

            // Other property names are ignored and change neither the counters nor the lists.
            switch (e.PropertyName)
            {
                case nameof(SpecialCargo.Loaded):
                case nameof(SpecialCargo.Length):
                case nameof(SpecialCargo.Weight):
                case nameof(SpecialCargo.Height):
                case nameof(SpecialCargo.Width):
                    RecalcCargoSummary();
                    CountersChanged?.Invoke();
                    break;

                case nameof(SpecialCargo.PortOfLoading):
                    DebounceMemberLists(ListType.PortOfLoading);
                    break;

                case nameof(SpecialCargo.PortOfDestination):
                    DebounceMemberLists(ListType.PortOfDes);
                    break;

                case nameof(SpecialCargo.Reference):
                    DebounceMemberLists(ListType.PortRef);
                    break;

                case nameof(SpecialCargo.Stackable):
                    DebounceMemberLists(ListType.Stackable);
                    break;

                case nameof(SpecialCargo.DeckOption):
                    DebounceMemberLists(ListType.DeckOption);
                    break;

                case nameof(SpecialCargo.BlockName):
                    DebounceMemberLists(ListType.Groups);
                    break;
            }
        }

        /// <summary>
        /// Restarting the timer on every call delays the rebuild until 300 ms after the last
        /// change. For example, changes at 0, 100 and 250 ms produce one tick at about 550 ms.
        /// </summary>
        private void DebounceMemberLists(ListType type)
        {
            _pendingLists.Add(type);
            // The build is marked pending before the timer restarts, so a waiter arriving now sees
            // an unsettled state.
            BeginMemberListsBuild();
            _listsDebounceTimer.Stop();
            _listsDebounceTimer.Start();
        }

        private void OnListsDebounceTick(object sender, EventArgs e)
        {
            // Stopping the timer first makes it fire once per burst rather than every 300 ms.
            _listsDebounceTimer.Stop();
            if (_disposed)
                return;

            // With nothing queued, the tick only releases waiters and does not raise
            // MemberListsChanged.
            if (_pendingLists.Count == 0)
            {
                CompleteMemberListsBuild();
                return;
            }

            try
            {
                // All covers every list kind. The return still passes through the finally block,
                // which clears the queue and signals completion.
                if (_pendingLists.Contains(ListType.All))
                {
                    RebuildListsAll();
                    RebuildGroups();
                    return;
                }

                foreach (var t in _pendingLists)
                {
                    switch (t)
                    {
                        case ListType.PortOfLoading:
                            Replace(PortOfLoading, Cargos.Select(c => c.PortOfLoading?.Name));
                            Debug($"update port of loading list. New list size {PortOfLoading.Count}");

                            break;
                        case ListType.PortOfDes:
                            Replace(PortOfDes, Cargos.Select(c => c.PortOfDestination?.Name));
                            Debug($"update port of destination list. New list size {PortOfDes.Count}");
                            break;
                        case ListType.PortRef:
                            Replace(PortRef, Cargos.Select(c => c.Reference));
                            Debug($"update port reference list. New list size {PortRef.Count}");
                            break;
                        case ListType.DeckOption:
                            Replace(AllCargoDeckOption, Cargos.Select(c => c.DeckOption));
                            break;
                        case ListType.Stackable:
                            Replace(AllCargoStackable, Cargos.Select(c => c.Stackable));
                            break;
                        case ListType.Groups:
                            RebuildGroups();
                            break;
                    }
                }
            }
            finally
            {
                // Runs even if a rebuild throws, so the queue is emptied and waiters are not left
                // hanging.
                _pendingLists.Clear();
                CompleteMemberListsBuild();
                MemberListsChanged?.Invoke();
            }
        }

        /// <summary>
        /// Settled means no tick is scheduled and nothing is queued. Both checks are needed because
        /// a change queues work before the timer starts.
        /// </summary>
        private bool IsMemberListsSettled() =>
            !_listsDebounceTimer.IsEnabled && _pendingLists.Count == 0;

        /// <summary>
        /// An incomplete source is kept, so every waiter during one burst shares the same task.
        /// </summary>
        private void BeginMemberListsBuild()
        {
            if (!_memberListsStableTcs.Task.IsCompleted)
                return;

            _memberListsStableTcs = CreatePendingTask();
        }

        private void CompleteMemberListsBuild()
        {
            _memberListsStableTcs.TrySetResult(true);
        }

        /// <summary>
        /// Continuations run asynchronously, so awaiting code does not execute inline inside
        /// TrySetResult on the dispatcher tick.
        /// </summary>
        private static TaskCompletionSource<bool> CreatePendingTask() =>
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        private static TaskCompletionSource<bool> CreateCompletedTask()
        {
            var tcs = CreatePendingTask();
            tcs.TrySetResult(true);
            return tcs;
        }

        /// <summary>
        /// The infinite delay finishes only through cancellation. If it wins the race,
        /// OperationCanceledException is thrown; otherwise the wait task is awaited to surface its
        /// outcome.
        /// </summary>
        private static async Task WaitTaskWithCancellationAsync(Task waitTask, CancellationToken cancellationToken)
        {
            var canceledTask = Task.Delay(Timeout.Infinite, cancellationToken);
            if (await Task.WhenAny(waitTask, canceledTask) == canceledTask)
                cancellationToken.ThrowIfCancellationRequested();

            await waitTask;
        }


        /// <summary>
        /// One full pass over Cargos accumulates into locals, and the fields are assigned only at
        /// the end. A loaded item counts in both the total and the loaded sums.
        /// </summary>
        private void RecalcCargoSummary()
        {
            int loaded = 0;
            double totalArea = 0, totalVolume = 0, totalWeight = 0;
            double loadedArea = 0, loadedVolume = 0, loadedWeight = 0;

            foreach (var c in Cargos)
            {
                var a = c.Area;
                var v = c.Volume;
                var w = c.Weight;

                totalArea += a;
                totalVolume += v;
                totalWeight += w;

                if (c.Loaded)
                {
                    loaded++;
                    loadedArea += a;
                    loadedVolume += v;
                    loadedWeight += w;
                }
            }

            _loaded = loaded;

            _totalArea = totalArea;
            _totalVolume = totalVolume;
            _totalWeight = totalWeight;

            _loadedArea = loadedArea;
            _loadedVolume = loadedVolume;
            _loadedWeight = loadedWeight;

        }

        private void RebuildListsAll()
        {
            Replace(PortOfLoading, Cargos.Select(c => c.PortOfLoading?.Name));
            Replace(PortOfDes, Cargos.Select(c => c.PortOfDestination?.Name));
            Replace(PortRef, Cargos.Select(c => c.Reference));
            Replace(AllCargoDeckOption, Cargos.Select(c => c.DeckOption));
            Replace(AllCargoStackable, Cargos.Select(c => c.Stackable));
        }

        /// <summary>
        /// Old groups are disposed before being cleared. Cargo with a null BlockName is keyed as an
        /// empty string, so it shares a group with cargo whose block name is empty, and groups are
        /// ordered by key.
        /// </summary>
        private void RebuildGroups()
        {
            foreach (var oldGroup in CargoGroups)
                oldGroup.Dispose();
            CargoGroups.Clear();

            foreach (var g in Cargos
                         .GroupBy(item => item.BlockName ?? string.Empty)
                         .OrderBy(group => group.Key))
            {
                CargoGroups.Add(new SpecialCargoGroup
                {
                    BlockName = g.Key,
                    Cargos = new ObservableCollection<SpecialCargo>(g)
                });
            }
        }

        /// <summary>
        /// "All" is always inserted first, then the distinct non-blank values sorted with the
        /// default string comparer. For example, B, null, A, B and a single space give All, A, B.
        /// </summary>
        private static void Replace(ObservableCollection<string> targetCollection, IEnumerable<string> newValues)
        {
            targetCollection.Clear();
            targetCollection.Add("All");
            foreach (var value in newValues
                         .Where(x => !string.IsNullOrWhiteSpace(x))
                         .Distinct()
                         .OrderBy(x => x))
            {
                targetCollection.Add(value);
            }
        }

        private enum ListType
        {
            PortOfLoading,
            PortOfDes,
            PortRef,
            Stackable,
            DeckOption,
            Groups,
            All
        }

        /// <summary>
        /// Idempotent. It stops the timer, detaches every handler, disposes the groups and
        /// completes the stability task so pending waiters return.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            // The flag is set first so that handlers still in flight return early.
            _disposed = true;
            _listsDebounceTimer.Stop();
            _listsDebounceTimer.Tick -= OnListsDebounceTick;
            Cargos.CollectionChanged -= OnCargosChanged;

            foreach (var cargo in Cargos)
                cargo.PropertyChanged -= OnCargoPropertyChanged;

            foreach (var group in CargoGroups)
                group.Dispose();
            CargoGroups.Clear();
            _pendingLists.Clear();
            CompleteMemberListsBuild();
        }
    }
}
