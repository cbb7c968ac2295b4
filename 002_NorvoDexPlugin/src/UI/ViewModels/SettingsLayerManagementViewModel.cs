/*
 * Shows configured sets of document layers and lets each set be shown or hidden. `Activate` starts
 * watching the document through the service and builds three fixed groups (Vessel, Covers, Cargo)
 * from the document's configuration. Each item's toggle command calls back here; the service sets
 * every layer of that item, then all items re-read their visibility snapshots. `Deactivate` and
 * `Dispose` drop the watch and disable the items. A generation counter makes callbacks from an
 * earlier activation do nothing. Status text prefers the last operation message over the
 * configuration message.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using NorvoDex.Core.Config;
using NorvoDex.Core.Dto.LayerManagement;
using NorvoDex.Core.Models;
using NorvoDex.Plugin.Services;
using NorvoDex.Rhino.Service.Abstraction;
using Eto.Forms;

namespace NorvoDex.Plugin.UI.ViewModels;

/// <summary>
/// Coordinates layer configuration, document visibility observation, and visibility commands.
/// </summary>
public sealed class SettingsLayerManagementViewModel : ModelBase, IDisposable
{
    private readonly DocumentContext _documentContext;
    private readonly IDocumentLayerVisibilityService _layerVisibilityService;
    private IDisposable? _layerChangeSubscription;
    /// <summary>
    /// Bumped on every `Activate` and `Deactivate`. A watch callback that captured an older value
    /// is ignored even if the service delivers it after unsubscribing.
    /// </summary>
    private long _activationGeneration;
    /// <summary>
    /// Set when controls load; reports an empty configuration. `_operationStatusMessage` holds the
    /// outcome of the last toggle and is cleared on reload.
    /// </summary>
    private string _configurationStatusMessage = string.Empty;
    private string _operationStatusMessage = string.Empty;
    private string _statusText = string.Empty;
    private bool _isActive;
    private bool _isDisposed;

    public ObservableCollection<LayerVisibilityGroupViewModel> Groups { get; } = new();

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public SettingsLayerManagementViewModel(
        DocumentContext documentContext,
        IDocumentLayerVisibilityService layerVisibilityService)
    {
        _documentContext = documentContext;
        _layerVisibilityService = layerVisibilityService;
    }

    public void Activate()
    {
        // Does nothing while already active or after `Dispose`, so repeated calls never stack
        // subscriptions.
        if (_isDisposed || _isActive)
        {
            return;
        }

        _isActive = true;
        long currentActivationGeneration = ++_activationGeneration;

        try
        {
            // The watch is registered before the controls are built. If `Watch` or loading throws,
            // the catch block releases whatever was set up.
            _layerChangeSubscription = _layerVisibilityService.Watch(_documentContext.Doc, () =>
            {
                if (currentActivationGeneration == _activationGeneration)
                {
                    RefreshLayerVisibility();
                }
            });

            LoadLayerControls();
        }
        catch (Exception ex)
        {
            // `Deactivate` resets `_isActive` and disposes any subscription, so a later `Activate`
            // can retry from scratch.
            Deactivate();
            ClearLayerGroups();
            StatusText = "Cannot load layer controls: " + ex.Message;
        }
    }

    public void Deactivate()
    {
        _isActive = false;
        _activationGeneration++;

        IDisposable? subscription = _layerChangeSubscription;
        _layerChangeSubscription = null;
        // The field is cleared before disposing, so repeated `Deactivate` calls dispose the
        // subscription once.
        subscription?.Dispose();

        // Items stay in `Groups` but cannot be toggled until the next `Activate` rebuilds them.
        foreach (LayerVisibilityItemViewModel item in LayerItems)
        {
            item.Disable();
        }
    }

    private void LoadLayerControls()
    {
        ClearLayerGroups();
        _operationStatusMessage = string.Empty;
        // The configuration is read on every load, so each activation rebuilds the groups from the
        // current document.
        LayerManagementConfig configuration = _layerVisibilityService.GetConfiguration(_documentContext.Doc);

        AddLayerGroup("Vessel", configuration.Vessel);
        AddLayerGroup("Covers", configuration.Covers);
        AddLayerGroup("Cargo", configuration.Cargo);

        // This message appears only when all three groups are empty.
        _configurationStatusMessage = LayerItems.Any()
            ? string.Empty
            : "No layer controls are configured for this ship.";
        RefreshLayerVisibility();
    }

    private void AddLayerGroup(string groupName, IEnumerable<LayerVisibilityItemConfig> itemConfigurations)
    {
        // `Select` is lazy; the items are created when the group constructor copies them into its
        // collection.
        IEnumerable<LayerVisibilityItemViewModel> itemViewModels = itemConfigurations.Select(
            configuration => new LayerVisibilityItemViewModel(configuration, ToggleLayerVisibility));
        Groups.Add(new LayerVisibilityGroupViewModel(groupName, itemViewModels));
    }

    private void ClearLayerGroups()
    {
        foreach (LayerVisibilityItemViewModel item in LayerItems)
        {
            item.Disable();
        }

        Groups.Clear();
    }

    /// <summary>
    /// Each item's state is queried separately. On any failure, every item is disabled and the
    /// status shows the error, while `_operationStatusMessage` is kept.
    /// </summary>
    private void RefreshLayerVisibility()
    {
        try
        {
            foreach (LayerVisibilityItemViewModel item in LayerItems)
            {
                LayerVisibilitySnapshot snapshot = _layerVisibilityService.GetVisibility(
                    _documentContext.Doc,
                    item.Configuration.Layers);
                item.Update(snapshot);
            }

            StatusText = _operationStatusMessage.Length > 0
                ? _operationStatusMessage
                : _configurationStatusMessage;
        }
        catch (Exception ex)
        {
            foreach (LayerVisibilityItemViewModel item in LayerItems)
            {
                item.Disable();
            }

            StatusText = "Cannot read layer visibility: " + ex.Message;
        }
    }

    private void ToggleLayerVisibility(LayerVisibilityItemViewModel layerItem)
    {
        // Ignores calls while inactive, calls from items not in the current groups (for example
        // items left over from an earlier load), and items with no layers found.
        if (!_isActive || !LayerItems.Contains(layerItem) || !layerItem.CanToggle)
        {
            return;
        }

        try
        {
            // The target state is the opposite of the aggregate one: fully visible (`true`) hides
            // all, while hidden (`false`) or mixed (`null`) shows all.
            LayerVisibilityResult result = _layerVisibilityService.SetVisibility(
                _documentContext.Doc,
                layerItem.Configuration.Layers,
                visible: !(layerItem.IsVisible ?? false));
            _operationStatusMessage = result.FailedCount > 0
                ? $"Layer update: {result.UpdatedCount} succeeded; {result.FailedCount} failed."
                : string.Empty;
        }
        catch (Exception ex)
        {
            _operationStatusMessage = "Cannot change layer visibility: " + ex.Message;
        }
        finally
        {
            // Runs whether the update succeeded, partly failed or threw, so the items and status
            // reflect the document afterwards.
            RefreshLayerVisibility();
        }
    }

    public void Dispose()
    {
        // The flag is set first so no later `Activate` can subscribe again.
        _isDisposed = true;
        Deactivate();
    }

    /// <summary>
    /// Flattened fresh on each use, so it always reflects the current contents of `Groups`.
    /// </summary>
    private IEnumerable<LayerVisibilityItemViewModel> LayerItems =>
        Groups.SelectMany(group => group.Items);
}

/// <summary>
/// Represents a named configuration group containing layer visibility items.
/// </summary>
public sealed class LayerVisibilityGroupViewModel
{
    public string Name { get; }

    public ReadOnlyObservableCollection<LayerVisibilityItemViewModel> Items { get; }

    public LayerVisibilityGroupViewModel(string name, IEnumerable<LayerVisibilityItemViewModel> items)
    {
        Name = name;
        // Wraps a copy of the items, so a group's membership is fixed once built.
        Items = new(new ObservableCollection<LayerVisibilityItemViewModel>(items));
    }
}

/// <summary>
/// Represents one configured set of layers and its aggregate visibility state.
/// </summary>
public sealed class LayerVisibilityItemViewModel : ModelBase
{
    private bool? _isVisible;
    private bool _canToggle;
    private string _detail = string.Empty;

    public LayerVisibilityItemConfig Configuration { get; }

    public string Label => Configuration.Label;

    /// <summary>
    /// Has no setter; `Update` and `Disable` raise its change notification by hand.
    /// </summary>
    public bool? IsVisible => _isVisible;

    public bool CanToggle
    {
        get => _canToggle;
        private set => SetProperty(ref _canToggle, value);
    }

    public string Detail
    {
        get => _detail;
        private set => SetProperty(ref _detail, value);
    }

    public ICommand ToggleCommand { get; }

    public LayerVisibilityItemViewModel(
        LayerVisibilityItemConfig configuration,
        Action<LayerVisibilityItemViewModel> toggle)
    {
        Configuration = configuration;
        // The callback receives this item; the command is enabled only while `CanToggle` is true.
        ToggleCommand = new RelayCommand(() => toggle(this), () => CanToggle);
    }

    public void Update(LayerVisibilitySnapshot state)
    {
        // With no layers found or none visible, the value is `false`; with all found layers
        // visible, `true`; otherwise `null`. For example, 5 requested, 4 found and 2 visible gives
        // `null`, `CanToggle` true and "4 of 5 layers found".
        _isVisible = state.FoundCount == 0 || state.VisibleCount == 0
            ? false
            : state.VisibleCount == state.FoundCount ? true : null;
        OnPropertyChanged(nameof(IsVisible));
        CanToggle = state.FoundCount > 0;
        Detail = state.RequestedCount == 0
            ? "Not configured"
            : $"{state.FoundCount} of {state.RequestedCount} layers found";
        ((RelayCommand)ToggleCommand).UpdateCanExecute();
    }

    public void Disable()
    {
        // Leaves `Detail` as it was and only turns off the toggle and the visible flag.
        CanToggle = false;
        _isVisible = false;
        OnPropertyChanged(nameof(IsVisible));
        ((RelayCommand)ToggleCommand).UpdateCanExecute();
    }
}
