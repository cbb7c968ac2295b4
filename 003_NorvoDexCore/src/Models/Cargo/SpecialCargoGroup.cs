/*
 * Groups special cargos under a block name and exposes summary values for binding. Counts are
 * taken over all cargos, while the item name, dimensions, weight, centre of gravity, ports and
 * other fields are read from the first cargo only. The group subscribes to the collection and to
 * each cargo's PropertyChanged so it can re-raise notifications for these derived properties when
 * cargos are added, removed or replaced, or change load state. Dispose unsubscribes everything and
 * swaps in an empty collection.
 */
using NorvoDex.Core.Models.Journey;
using NorvoDex.Core.Utils;
using Rhino.Geometry;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace NorvoDex.Core.Models.Cargo
{
    public class SpecialCargoGroup : ModelBase, IDisposable
    {
        private string _blockName;
        private ObservableCollection<SpecialCargo> _cargos = new ObservableCollection<SpecialCargo>();

        public SpecialCargoGroup()
        {
            // The initial empty collection is hooked up here so that cargos added later are
            // tracked.
            AttachCargoHandlers(_cargos);
        }

        public string BlockName
        {
            get => _blockName;
            set => SetProperty(ref _blockName, value);
        }

        public ObservableCollection<SpecialCargo> Cargos
        {
            get => _cargos;
            set
            {
                // Reassigning the same instance returns early, which keeps handlers from being
                // attached twice.
                if (ReferenceEquals(_cargos, value)) return;

                // Old handlers are removed before new ones are added. A null value becomes an
                // empty collection, so this setter never leaves Cargos null.
                DetachCargoHandlers(_cargos);
                _cargos = value ?? new ObservableCollection<SpecialCargo>();
                AttachCargoHandlers(_cargos);

                // Every derived value may differ for the new collection, so all of them are
                // re-raised.
                OnPropertyChanged(nameof(Number));
                OnPropertyChanged(nameof(LoadedNumber));
                OnPropertyChanged(nameof(UnloadedNumber));
                OnPropertyChanged(nameof(Head));
                OnPropertyChanged(nameof(Items));
                OnPropertyChanged(nameof(Length));
                OnPropertyChanged(nameof(Width));
                OnPropertyChanged(nameof(Height));
                OnPropertyChanged(nameof(Weight));
                OnPropertyChanged(nameof(Area));
                OnPropertyChanged(nameof(Volume));
                OnPropertyChanged(nameof(LocalCog));
                OnPropertyChanged(nameof(PortOfLoadingName));
                OnPropertyChanged(nameof(PortOfDestinationName));
                OnPropertyChanged(nameof(Reference));
                OnPropertyChanged(nameof(Stackable));
                OnPropertyChanged(nameof(DeckOption));
            }
        }

        public int Number => Cargos?.Count ?? 0;
        public int LoadedNumber => Cargos?.Count(c => c.Loaded) ?? 0;
        /// <summary>
        /// Derived from the other two counts, e.g. 5 cargos with 2 loaded gives 3.
        /// </summary>
        public int UnloadedNumber => Number - LoadedNumber;
        /// <summary>
        /// Head is the first cargo. With an empty collection it is null, and the summaries below
        /// fall back to 0, null or Point3d.Unset.
        /// </summary>
        public SpecialCargo Head => Cargos.FirstOrDefault();
        public string Items => Head?.Items;
        public double Length => Head?.Length ?? 0;
        public double Width => Head?.Width ?? 0;
        public double Height => Head?.Height ?? 0;
        public double Weight => Head?.Weight ?? 0;
        public double Area => Head?.Area ?? 0;
        public double Volume => Head?.Volume ?? 0;
        public Point3d LocalCog => Head?.LocalCog ?? Point3d.Unset;
        public string PortOfLoadingName => Head?.PortOfLoading?.Name;
        public string PortOfDestinationName => Head?.PortOfDestination?.Name;
        public string Reference => Head?.Reference;
        public string Stackable => Head?.Stackable;
        public string DeckOption => Head?.DeckOption;

        private void AttachCargoHandlers(ObservableCollection<SpecialCargo> cargos)
        {
            if (cargos == null) return;

            cargos.CollectionChanged += OnCargosCollectionChanged;

            foreach (var cargo in cargos)
                cargo.PropertyChanged += OnCargoPropertyChanged;
        }

        private void DetachCargoHandlers(ObservableCollection<SpecialCargo> cargos)
        {
            if (cargos == null) return;

            cargos.CollectionChanged -= OnCargosCollectionChanged;

            foreach (var cargo in cargos)
                cargo.PropertyChanged -= OnCargoPropertyChanged;
        }

        private void OnCargosCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Removed cargos lose the item handler and added ones gain it, keeping item
            // subscriptions in step with adds, removes and replaces.
            if (e.OldItems != null)
            {
                foreach (var item in e.OldItems.Cast<SpecialCargo>())
                    item.PropertyChanged -= OnCargoPropertyChanged;
            }

            if (e.NewItems != null)
            {
                foreach (var item in e.NewItems.Cast<SpecialCargo>())
                    item.PropertyChanged += OnCargoPropertyChanged;
            }

            // Any collection change may alter the counts or which cargo is Head, so all derived
            // values are re-raised.
            OnPropertyChanged(nameof(Number));
            OnPropertyChanged(nameof(LoadedNumber));
            OnPropertyChanged(nameof(UnloadedNumber));
            OnPropertyChanged(nameof(Head));
            OnPropertyChanged(nameof(Items));
            OnPropertyChanged(nameof(Length));
            OnPropertyChanged(nameof(Width));
            OnPropertyChanged(nameof(Height));
            OnPropertyChanged(nameof(Weight));
            OnPropertyChanged(nameof(Area));
            OnPropertyChanged(nameof(Volume));
            OnPropertyChanged(nameof(LocalCog));
            OnPropertyChanged(nameof(PortOfLoadingName));
            OnPropertyChanged(nameof(PortOfDestinationName));
            OnPropertyChanged(nameof(Reference));
            OnPropertyChanged(nameof(Stackable));
            OnPropertyChanged(nameof(DeckOption));
        }

        private void OnCargoPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A load-state change on any cargo affects only the counts, so just those two are
            // re-raised.
            if (e.PropertyName == nameof(SpecialCargo.Loaded))
            {
                OnPropertyChanged(nameof(LoadedNumber));
                OnPropertyChanged(nameof(UnloadedNumber));
                return;
            }

            // Other property changes matter only on Head, and of those only LocalCog is re-raised.
            if (ReferenceEquals(sender, Head) && e.PropertyName == nameof(SpecialCargo.LocalCog))
                OnPropertyChanged(nameof(LocalCog));
        }

        public void Dispose()
        {
            // The replacement collection gets no handlers and no notifications are raised, so the
            // group stops reacting to later changes.
            DetachCargoHandlers(_cargos);
            _cargos = new ObservableCollection<SpecialCargo>();
        }
    }
}
