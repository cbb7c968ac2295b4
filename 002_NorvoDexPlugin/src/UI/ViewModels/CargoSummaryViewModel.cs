/*
 * Turns the data provider's running counters into three summary rows, Total, Loaded and Unloaded.
 * Each row holds a count, weight, volume and area, and a loaded-weight percentage is kept
 * alongside them. CargoSummaryViewModel owns the rows and fills them once in its constructor. It
 * fills them again each time the provider raises CountersChanged, and Dispose removes that
 * subscription.
 */
using NorvoDex.Core.Models;
using NorvoDex.Plugin.Services.Abstraction;
using System.Collections.Generic;
using System;
using System.Linq;

namespace NorvoDex.Plugin.UI.ViewModels
{
    public sealed class CargoSummaryRowViewModel : ModelBase
    {
        private int _count;
        private double _weight;
        private double _volume;
        private double _area;

        public string Name { get; }

        public string IndicatorColor { get; }

        public bool IsTotal { get; }

        public int Count => _count;

        public double Weight => _weight;

        public double Volume => _volume;

        public double Area => _area;

        /// <summary>
        /// Name, colour and total flag are fixed at construction. Only Update changes the figures.
        /// </summary>
        internal CargoSummaryRowViewModel(string name, string indicatorColor, bool isTotal)
        {
            Name = name;
            IndicatorColor = indicatorColor;
            IsTotal = isTotal;
        }

        internal void Update(int count, double weight, double volume, double area)
        {
            // The figure properties have no setters, so their names are passed explicitly. This
            // lets bindings on Count, Weight, Volume and Area be notified through the backing
            // fields.
            SetProperty(ref _count, count, nameof(Count));
            SetProperty(ref _weight, weight, nameof(Weight));
            SetProperty(ref _volume, volume, nameof(Volume));
            SetProperty(ref _area, area, nameof(Area));
        }
    }

    public sealed class CargoSummaryViewModel : ModelBase, IDisposable
    {
        private readonly IDataProvider _dataProvider;
        private readonly CargoSummaryRowViewModel _total = new("Total", "Transparent", true);

        private readonly CargoSummaryRowViewModel _loaded = new("Loaded", "Green", false);

        private readonly CargoSummaryRowViewModel _unloaded = new("Unloaded", "Orange", false);
        private double _loadedWeightPercentage;

        public IReadOnlyList<CargoSummaryRowViewModel> Rows { get; }

        public double LoadedWeightPercentage
        {
            get => _loadedWeightPercentage;
            private set => SetProperty(ref _loadedWeightPercentage, value);
        }

        public CargoSummaryViewModel(IDataProvider dataProvider)
        {
            _dataProvider = dataProvider ?? throw new ArgumentNullException(nameof(dataProvider));
            // Rows keep this fixed order: total first, then loaded, then unloaded.
            Rows = new[] { _total, _loaded, _unloaded };

            // Filled before subscribing, so the rows show the provider's current values right
            // away.
            UpdateSummary();
            _dataProvider.CountersChanged += UpdateSummary;
        }

        private void UpdateSummary()
        {
            _total.Update(_dataProvider.Total, _dataProvider.TotalWeight, _dataProvider.TotalVolume, _dataProvider.TotalArea);
            _loaded.Update(_dataProvider.Loaded, _dataProvider.LoadedWeight, _dataProvider.LoadedVolume, _dataProvider.LoadedArea);
            _unloaded.Update(_dataProvider.Unloaded, _dataProvider.UnloadedWeight, _dataProvider.UnloadedVolume, _dataProvider.UnloadedArea);

            // Loaded weight as a percent of total weight, clamped to 0–100. It is 0 when total
            // weight is zero or less. For example, 50 loaded of 200 total gives 25.
            LoadedWeightPercentage = _total.Weight > 0
                ? Math.Min(100d, Math.Max(0d, 100d * _loaded.Weight / _total.Weight))
                : 0d;
        }

        public void Dispose()
        {
            _dataProvider.CountersChanged -= UpdateSummary;
        }
    }
}
