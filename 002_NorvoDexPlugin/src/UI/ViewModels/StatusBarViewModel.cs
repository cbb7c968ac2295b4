using System;
using NorvoDex.Core.Models;
using NorvoDex.Plugin.Services.Abstraction;

namespace NorvoDex.Plugin.UI.ViewModels;

/// <summary>
/// ViewModel for the StatusBar control that displays cargo statistics.
/// </summary>
public class StatusBarViewModel : 
    ModelBase,
    IDisposable
{
    /// <summary>
    /// The counts are read from the provider on each access. This view model caches nothing.
    /// </summary>
    private readonly IDataProvider _dataProvider;

    /// <summary>
    /// Total number of cargo items.
    /// </summary>
    public int TotalCargo => _dataProvider.Total;

    /// <summary>
    /// Number of loaded cargo items.
    /// </summary>
    public int LoadedCargo => _dataProvider.Loaded;

    /// <summary>
    /// Number of unloaded cargo items.
    /// </summary>
    public int UnloadedCargo => _dataProvider.Unloaded;

    public StatusBarViewModel(IDataProvider store)
    {
        _dataProvider = store ?? throw new ArgumentNullException(nameof(store));
        // The handler keeps this instance reachable from the provider until Dispose unsubscribes
        // it.
        _dataProvider.CountersChanged += OnCountersChanged;
    }

    /// <summary>
    /// One counter event raises all three properties, because the event does not say which count
    /// changed.
    /// </summary>
    private void OnCountersChanged()
    {
        OnPropertyChanged(nameof(TotalCargo));
        OnPropertyChanged(nameof(LoadedCargo));
        OnPropertyChanged(nameof(UnloadedCargo));
    }
    public void Dispose()
    {
        _dataProvider.CountersChanged -= OnCountersChanged;
    }
}
