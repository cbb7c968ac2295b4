/*
 * Backs a dialog that creates a new special cargo or updates an existing one in the active Rhino
 * document. Text properties and NumericInput fields are packed into a CargoCreateUpdateDto by
 * BuildCargoDto. That DTO is rebuilt on every relevant change so CanCreate can ask
 * CargoCreateUpdateValidator whether the form may be submitted, and the Create command's enabled
 * state is refreshed each time. Option lists are copied from the data provider once, during
 * construction, and the public constructor can prefill the form from a selected template. On
 * execute, the DTO goes to the builder service's Update or Create, and RequestClose is raised with
 * true on success or false on cancel.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CargoDto;
using NorvoDex.Core.Models;
using NorvoDex.Core.Models.Cargo;
using NorvoDex.Core.Validators;
using NorvoDex.Plugin.Services;
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Eto.Forms;
using Microsoft.Win32;
using Rhino;
using Rhino.Geometry;

namespace NorvoDex.Plugin.UI.ViewModels;

public sealed class CreateUpdateCargoViewModel : ModelBase
{
    private readonly DocumentContext _documentContext;
    private readonly IDataProvider? _dataProvider;
    private readonly ICargoBuilderService? _cargoBuilderService;
    private readonly ICargoService? _cargoService;
    /// <summary>
    /// Stays Guid.Empty unless a selected template was supplied; in update mode an empty id both
    /// disables the command and stops ExecuteCreateCommand.
    /// </summary>
    private readonly Guid _targetCargoId;
    private string? _items, _blockPath, _portOfLoading, _portOfDes, _stackable, _deckOption;
    private bool _forceScale;
    private bool _autoGenerateLocalCog;

    private RhinoDoc? Doc => _documentContext.Doc;
    public bool IsUpdateMode { get; }

    public event Action<bool>? RequestClose;
    public string? PrimaryButtonLabel { get; }
    public string Title => IsUpdateMode ? "Update cargo" : "Create cargo";

    /// <summary>
    /// Each setter returns early when SetProperty reports no change, so dependent notifications and
    /// command re-evaluation only run when the value actually differs.
    /// </summary>
    public string? Items { get => _items; set { if (!SetProperty(ref _items, value, nameof(Items))) return; UpdateCreateCommandState(); } }
    public string? BlockPath { get => _blockPath; set { if (!SetProperty(ref _blockPath, value, nameof(BlockPath))) return; OnPropertyChanged(nameof(DimsEnabled)); UpdateCreateCommandState(); } }
    public string? PortOfLoading { get => _portOfLoading; set { if (!SetProperty(ref _portOfLoading, value, nameof(PortOfLoading))) return; OnPropertyChanged(nameof(Reference)); UpdateCreateCommandState(); } }
    public string? PortOfDes { get => _portOfDes; set { if (!SetProperty(ref _portOfDes, value, nameof(PortOfDes))) return; OnPropertyChanged(nameof(Reference)); UpdateCreateCommandState(); } }
    /// <summary>
    /// Computed on every read from the two port names, so the port setters raise its change
    /// notification rather than storing it.
    /// </summary>
    public string Reference => CargoCreateUpdateValidator.BuildReference(PortOfLoading, PortOfDes);
    public string? Stackable { get => _stackable; set { if (!SetProperty(ref _stackable, value, nameof(Stackable))) return; UpdateCreateCommandState(); } }
    public string? DeckOption { get => _deckOption; set { if (!SetProperty(ref _deckOption, value, nameof(DeckOption))) return; UpdateCreateCommandState(); } }

    public ICommand CreateCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand BrowseBlockCommand { get; }
    public ObservableCollection<string> PortOfLoadingOptions { get; } = [];
    public ObservableCollection<string> PortOfDestinationOptions { get; } = [];
    public ObservableCollection<string> StackableOptions { get; } = [];
    public ObservableCollection<string> DeckOptionOptions { get; } = [];
    public NumericInput Weight { get; } = new();
    public NumericInput Length { get; } = new();
    public NumericInput Width { get; } = new();
    public NumericInput Height { get; } = new();
    public NumericInput LocalCogX { get; } = new();
    public NumericInput LocalCogY { get; } = new();
    public NumericInput LocalCogZ { get; } = new();
    private ColorBy ColorBy { get; }
    /// <summary>
    /// Toggling ForceScale can change whether dimensions are required, hence the DimsEnabled
    /// notification alongside the command refresh.
    /// </summary>
    public bool ForceScale { get => _forceScale; set { if (!SetProperty(ref _forceScale, value, nameof(ForceScale))) return; OnPropertyChanged(nameof(DimsEnabled)); UpdateCreateCommandState(); } }
    public bool AutoGenerateLocalCog
    {
        get => _autoGenerateLocalCog;
        set { if (!SetProperty(ref _autoGenerateLocalCog, value, nameof(AutoGenerateLocalCog))) return; OnPropertyChanged(nameof(CogInputsEnabled)); UpdateCreateCommandState(); }
    }
    public bool CogInputsEnabled => !AutoGenerateLocalCog;

    /// <summary>
    /// All four dependencies are required even though their parameters are nullable; any null
    /// throws ArgumentNullException before any other setup runs.
    /// </summary>
    private CreateUpdateCargoViewModel(DocumentContext documentContext, IDataProvider? dataProvider, ICargoBuilderService? cargoBuilderService, ICargoService? cargoService, bool isUpdateMode)
    {
        _documentContext = documentContext ?? throw new ArgumentNullException(nameof(documentContext));
        _dataProvider = dataProvider ?? throw new ArgumentNullException(nameof(dataProvider));
        _cargoBuilderService = cargoBuilderService ?? throw new ArgumentNullException(nameof(cargoBuilderService));
        _cargoService = cargoService ?? throw new ArgumentNullException(nameof(cargoService));
        IsUpdateMode = isUpdateMode;
        PrimaryButtonLabel = isUpdateMode ? "Update" : "Create";
        SyncOptionsInput();
        // CreateCommand is assigned here, after SyncOptionsInput, and UpdateCreateCommandState's
        // type check tolerates it still being null when called earlier.
        CreateCommand = new RelayCommand(ExecuteCreateCommand, CanCreate);
        CancelCommand = new RelayCommand(() => RequestClose?.Invoke(false));
        BrowseBlockCommand = new RelayCommand(BrowseBlock);
        // The colour preference is read once from the cargo service's view of the document's
        // active layer and reused for every DTO this dialog builds.
        ColorBy = _cargoService.GetActiveLayer(Doc);
        // A drawing whose active layer reports no colour mode falls back to colouring by type, so
        // the DTO never carries ColorBy.Undefined.
        if (ColorBy.Equals(ColorBy.Undefined)) ColorBy = ColorBy.Type;

        // Recompute button enabled state whenever a numeric input changes.
        Weight.PropertyChanged += (_, _) => UpdateCreateCommandState();
        Length.PropertyChanged += (_, _) => UpdateCreateCommandState();
        Width.PropertyChanged += (_, _) => UpdateCreateCommandState();
        Height.PropertyChanged += (_, _) => UpdateCreateCommandState();
        LocalCogX.PropertyChanged += (_, _) => UpdateCreateCommandState();
        LocalCogY.PropertyChanged += (_, _) => UpdateCreateCommandState();
        LocalCogZ.PropertyChanged += (_, _) => UpdateCreateCommandState();
    }

    /// <summary>
    /// The form is prefilled only when isSelected is true and a template exists; otherwise the
    /// dialog opens blank with no target id.
    /// </summary>
    public CreateUpdateCargoViewModel(DocumentContext documentContext, IDataProvider? dataProvider, ICargoBuilderService? cargoBuilderService, ICargoService? cargoService, SpecialCargo? template, bool isSelected, bool isUpdateMode = false)
        : this(documentContext, dataProvider, cargoBuilderService, cargoService, isUpdateMode)
    {
        if (!isSelected || template is null) return;
        _targetCargoId = template.Id;
        // Values go through the public setters, so each assignment raises change notifications and
        // re-evaluates the command.
        Items = template.Items;
        PortOfLoading = template.PortOfLoading?.Name;
        PortOfDes = template.PortOfDestination?.Name;
        Stackable = template.Stackable;
        DeckOption = template.DeckOption;
        // The block path is not stored on the template; it is looked up by the cargo service from
        // the template's id.
        BlockPath = _cargoService.GetOriginTemplateFile(Doc, template.Id);
        PrefillForm(Weight, template.Weight);
        PrefillForm(Length, template.Length);
        PrefillForm(Width, template.Width);
        PrefillForm(Height, template.Height);
        // Centre-of-gravity components are prefilled as stored, negative values included.
        PrefillForm(LocalCogX, template.LocalCog.X);
        PrefillForm(LocalCogY, template.LocalCog.Y);
        PrefillForm(LocalCogZ, template.LocalCog.Z);
    }

    private void SyncOptionsInput()
    {
        SyncOptionList(PortOfLoadingOptions, _dataProvider?.PortOfLoading);
        SyncOptionList(PortOfDestinationOptions, _dataProvider?.PortOfDes);
        SyncOptionList(StackableOptions, _dataProvider?.AllCargoStackable);
        SyncOptionList(DeckOptionOptions, _dataProvider?.AllCargoDeckOption);
    }

    /// <summary>
    /// Replaces the target's contents with the source minus any "All" entry, compared ignoring
    /// case; for example ["all","A","B"] becomes ["A","B"]. A null source leaves the target empty.
    /// </summary>
    private static void SyncOptionList(ObservableCollection<string> target, ObservableCollection<string>? source)
    {
        target.Clear();
        if (source is null) return;
        foreach (var item in source.Where(s => !string.Equals(s, "All", StringComparison.OrdinalIgnoreCase)))
            target.Add(item);
    }

    private void ExecuteCreateCommand()
    {
        // The DTO is built before the target check, and only the update path below needs a target
        // id.
        var dto = BuildCargoDto();
        if (IsUpdateMode && _targetCargoId == Guid.Empty)
        {
            ShowError("No cargo selected to update!", isUpdateScreen: IsUpdateMode);
            return;
        }
        bool ok;
        string error;
        if (IsUpdateMode)
        {
            (ok, error) = _cargoBuilderService!.Update(Doc, _targetCargoId, dto);
        }
        else
        {
            (ok, _, error) = _cargoBuilderService!.Create(Doc, dto, _cargoService!.GetAshoreStarboard(Doc));
        }
        if (!ok)
        {
            // On failure the error is logged and shown, and RequestClose is not raised, so the
            // dialog stays open for correction.
            ShowError(error, isUpdateScreen: IsUpdateMode);
            return;
        }
        RequestClose?.Invoke(true);
    }

    private void BrowseBlock()
    {
        // Only a single existing .3dm file can be picked.
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Rhino 3DM (*.3dm)|*.3dm", CheckFileExists = true, Multiselect = false };
        // ShowDialog returns a nullable bool, so cancelling or dismissing the dialog leaves
        // BlockPath unchanged.
        if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.FileName))
            BlockPath = dlg.FileName;
    }

    /// <summary>
    /// Runs on every property or numeric-input change, building a fresh DTO each time so validation
    /// always sees the current form state.
    /// </summary>
    private bool CanCreate()
    {
        if (Doc is null) return false;
        if (IsUpdateMode && _targetCargoId == Guid.Empty) return false;
        var dto = BuildCargoDto();
        return CargoCreateUpdateValidator.CanSubmit(dto);
    }

    /// <summary>
    /// The BlockPath and ForceScale setters raise this property's change, since it depends on both.
    /// </summary>
    public bool DimsEnabled => CargoCreateUpdateValidator.AreDimensionsRequired(BlockPath, ForceScale);

    private void UpdateCreateCommandState()
    {
        // The type check makes this a no-op while CreateCommand is unassigned or is not a
        // RelayCommand.
        if (CreateCommand is RelayCommand rc) rc.UpdateCanExecute();
    }

    private static void PrefillForm(NumericInput input, double value)
    {
        if (input is null) return;
        // The invariant culture keeps a stored 1.5 as "1.5" rather than "1,5", whatever the user's
        // locale.
        input.Input = value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Logs the message and shows it in a popup titled for the current mode.
    /// </summary>
    private static void ShowError(string message, bool isUpdateScreen)
    {
        Logger.Error(message);
        PopupUtils.ShowError(message, isUpdateScreen ? "Update Cargo" : "Create Cargo");
    }

    /// <summary>
    /// Strings are trimmed, and null stays null. Numeric fields pass their nullable values through
    /// unchanged.
    /// </summary>
    private CargoCreateUpdateDto BuildCargoDto() => new()
    {
        Items = Items?.Trim(),
        BlockSourcePath = BlockPath?.Trim(),
        PortOfLoading = PortOfLoading?.Trim(),
        PortOfDestination = PortOfDes?.Trim(),
        Reference = Reference?.Trim(),
        Stackable = Stackable?.Trim(),
        DeckOption = DeckOption?.Trim(),
        Weight = Weight.Value,
        Length = Length.Value,
        Width = Width.Value,
        Height = Height.Value,
        LocalCog = AutoGenerateLocalCog ? null : TryBuildLocalCog(),
        ColorPreference = ColorBy,
        ForceScale = ForceScale,
        AutoGenerateLocalCog = AutoGenerateLocalCog
    };

    private Point3d? TryBuildLocalCog()
    {
        // All three components must have a value; for example X = 1, Y left empty and Z = 0 yields
        // null, not a partial point.
        if (!(LocalCogX.Value.HasValue && LocalCogY.Value.HasValue && LocalCogZ.Value.HasValue))
            return null;
        return new Point3d(LocalCogX.Value!.Value, LocalCogY.Value!.Value, LocalCogZ.Value!.Value);
    }
}
