using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Eto.Forms;
using NorvoDex.Core.Config;
using NorvoDex.Core.Constants;
using UserTextKeys = NorvoDex.Core.Constants.UserTextKeys;
using NorvoDex.Core.Dto;
using NorvoDex.Core.Dto.LashingDto;
using NorvoDex.Core.Models;
using NorvoDex.Core.Models.Cargo;
using NorvoDex.Core.Models.Lashing;
using NorvoDex.Core.Service.Abstraction;
using NorvoDex.Plugin.Services;
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Rhino.Service.Abstraction;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;

namespace NorvoDex.Plugin.UI.ViewModels;

/// <summary>
/// Stores and manages all editable values used by the lashing report view.
/// </summary>
public sealed partial class LashingReportViewModel : ModelBase
{
    private const string NotificationTitle = "NorvoDex";
    private readonly DocumentContext _documentContext;
    private readonly LashingReportConfig _configuration;
    private readonly ILashingReportCalculator _calculator;
    private readonly IDocumentService _documentService;
    private readonly ICargoService _cargoService;
    private readonly ILashingCargoInfoService _lashingCargoInfoService;
    private readonly ICargoLashingLayoutService _cargoLashingLayoutService;
    private readonly IUserNotificationService _userNotificationService;
    private readonly ILashingInputVersionService _versionService;
    /// <summary>
    /// While true, input changes do not trigger recalculation. Bulk loaders set it inside
    /// try/finally and call Recalculate once afterwards. This way a dozen field writes produce one
    /// snapshot instead of one per field, and an exception cannot leave recalculation switched off.
    /// </summary>
    private bool _isUpdating;
    private SpecialCargo? _selectedCargo;
    private LashingInputVersion? _selectedVersion;
    private string _vesselName = string.Empty;
    private string _vesselId = string.Empty;
    private string _cargoName = string.Empty;
    private int _selectedCalculationMethod;
    private int _selectedVerticalPosition;
    private int _selectedLongitudinalPosition;
    /// <summary>
    /// Starting from Empty instead of null lets HasMessages read Messages before the first
    /// calculation.
    /// </summary>
    private LashingSnapshot _snapshot = LashingSnapshot.Empty;

    /// <summary>
    /// Gets the active Rhino document.
    /// </summary>
    private RhinoDoc RhinoDoc => _documentContext.Doc;

    /// <summary>
    /// Gets the selected cargo config.
    /// </summary>
    public SpecialCargo? SelectedCargo
    {
        get => _selectedCargo;
        private set
        {
            if (SetProperty(ref _selectedCargo, value))
            {
                OnPropertyChanged(nameof(HasSelectedCargo));
                // Changing cargo always rebuilds the version list and clears the selected version,
                // so a version from the previous cargo is never applied to the new one.
                ReloadVersionsForSelectedCargo();
            }
        }
    }

    /// <summary>
    /// Gets or sets the selected lashing input version.
    /// </summary>
    public LashingInputVersion? SelectedVersion
    {
        get => _selectedVersion;
        set
        {
            if (!SetProperty(ref _selectedVersion, value))
                return;

            OnPropertyChanged(nameof(HasSelectedVersion));
            // A version is applied only when it is non-null and a cargo is selected. Setting the
            // version to null, as ReloadVersionsForSelectedCargo does, leaves the current inputs
            // untouched.
            if (value != null && SelectedCargo != null)
                ApplySelectedVersionToView();
        }
    }

    /// <summary>
    /// Gets or sets the loaded vessel name.
    /// </summary>
    public string VesselName
    {
        get => _vesselName;
        set => SetProperty(ref _vesselName, value);
    }

    /// <summary>
    /// Gets or sets the loaded vessel identifier.
    /// </summary>
    public string VesselId
    {
        get => _vesselId;
        set => SetProperty(ref _vesselId, value);
    }

    /// <summary>
    /// Gets or sets the loaded cargo name.
    /// </summary>
    public string CargoName
    {
        get => _cargoName;
        set => SetProperty(ref _cargoName, value);
    }

    /// <summary>
    /// Gets or sets the selected calculation method value.
    /// </summary>
    public int SelectedCalculationMethod
    {
        get => _selectedCalculationMethod;
        set
        {
            if (SetProperty(ref _selectedCalculationMethod, value))
            {
                OnPropertyChanged(nameof(IsBetaAngleEnabled));
                RequestRecalculation();
            }
        }
    }

    /// <summary>
    /// Gets or sets the selected vertical cargo position value.
    /// </summary>
    public int SelectedVerticalPosition
    {
        get => _selectedVerticalPosition;
        set
        {
            if (SetProperty(ref _selectedVerticalPosition, value))
                RequestRecalculation();
        }
    }

    /// <summary>
    /// Gets or sets the selected longitudinal cargo position value.
    /// </summary>
    public int SelectedLongitudinalPosition
    {
        get => _selectedLongitudinalPosition;
        set
        {
            if (SetProperty(ref _selectedLongitudinalPosition, value))
                RequestRecalculation();
        }
    }

    /// <summary>
    /// Gets the latest calculated lashing output snapshot.
    /// </summary>
    public LashingSnapshot Snapshot
    {
        get => _snapshot;
        private set
        {
            // HasMessages is derived from Snapshot, so it is notified whenever a new snapshot
            // replaces the old one.
            if (SetProperty(ref _snapshot, value))
                OnPropertyChanged(nameof(HasMessages));
        }
    }

    public ObservableCollection<LashingInputVersion> Versions { get; } = new();
    public bool HasMessages => Snapshot.Messages.Count > 0;
    public bool HasSelectedCargo => SelectedCargo != null;
    public bool HasSelectedVersion => SelectedVersion != null;

    /// <summary>
    /// The beta angle input is enabled for every calculation method value except 1.
    /// </summary>
    public bool IsBetaAngleEnabled => SelectedCalculationMethod != 1;

    public NumericInput Lpp { get; } = new();
    public NumericInput Beam { get; } = new();
    public NumericInput Speed { get; } = new();
    public NumericInput Gm { get; } = new();
    public NumericInput CargoMass { get; } = new();
    public NumericInput Friction { get; } = new();
    public NumericInput WindExposedAreaTransverse { get; } = new();
    public NumericInput WindExposedAreaLongitudinal { get; } = new();
    public NumericInput SeaExposedAreaTransverse { get; } = new();
    public NumericInput SeaExposedAreaLongitudinal { get; } = new();
    public NumericInput TippingLeverArm { get; } = new();
    public NumericInput StabilityLeverArm { get; } = new();
    public IReadOnlyList<LashingChoice> CalculationMethods { get; }
    public IReadOnlyList<LashingChoice> VerticalPositions { get; }
    public IReadOnlyList<LashingChoice> LongitudinalPositions { get; }
    public IReadOnlyList<LashingChoice> TransverseDirections { get; }
    public IReadOnlyList<LashingChoice> LongitudinalDirections { get; }
    public IReadOnlyList<LashingInputRowViewModel> Lashings { get; }
    public ICommand ReadCargoAndVesselInfoCommand { get; }
    public ICommand SaveCurrentInputToLayoutCommand { get; }
    public ICommand CreateLayoutCommand { get; }
    public ICommand RefreshViewsCommand { get; }
    public ICommand SelectCargoCommand { get; }
    public ICommand SaveAsNewVersionCommand { get; }
    public ICommand OverwriteCurrentVersionCommand { get; }
    public ICommand DeleteVersionCommand { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="LashingReportViewModel"/> class.
    /// </summary>
    public LashingReportViewModel(
        DocumentContext documentContext,
        LashingReportConfig configuration,
        IDocumentService documentService,
        ICargoService cargoService,
        ILashingCargoInfoService lashingCargoInfoService,
        ICargoLashingLayoutService cargoLashingLayoutService,
        ILashingReportCalculator calculator,
        IUserNotificationService userNotificationService,
        ILashingInputVersionService versionService)
    {
        _documentContext = documentContext ?? throw new ArgumentNullException(nameof(documentContext));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _calculator = calculator ?? throw new ArgumentNullException(nameof(calculator));
        _documentService = documentService ?? throw new ArgumentNullException(nameof(documentService));
        _cargoService = cargoService ?? throw new ArgumentNullException(nameof(cargoService));
        _lashingCargoInfoService = lashingCargoInfoService ?? throw new ArgumentNullException(nameof(lashingCargoInfoService));
        _cargoLashingLayoutService = cargoLashingLayoutService ?? throw new ArgumentNullException(nameof(cargoLashingLayoutService));
        _userNotificationService = userNotificationService ?? throw new ArgumentNullException(nameof(userNotificationService));
        _versionService = versionService ?? throw new ArgumentNullException(nameof(versionService));
        CalculationMethods = CreateChoices(_configuration.CalculationMethods);
        VerticalPositions = CreateChoices(_configuration.VerticalPositions);
        LongitudinalPositions = CreateChoices(_configuration.LongitudinalPositions);
        TransverseDirections = CreateChoices(_configuration.TransverseDirections);
        LongitudinalDirections = CreateChoices(_configuration.LongitudinalDirections);
        ReadCargoAndVesselInfoCommand = new RelayCommand(ReadCargoAndVesselInfo);
        SaveCurrentInputToLayoutCommand = new RelayCommand(SaveCurrentInputToLayout);
        RefreshViewsCommand = new RelayCommand(RefreshViews);
        CreateLayoutCommand = new RelayCommand(CreateLayout);
        SelectCargoCommand = new RelayCommand(SelectCargo);
        SaveAsNewVersionCommand = new RelayCommand(SaveAsNewVersion);
        OverwriteCurrentVersionCommand = new RelayCommand(OverwriteCurrentVersion);
        DeleteVersionCommand = new RelayCommand(DeleteSelectedVersion);
        // The row count is fixed here from the configured defaults and never changes afterwards.
        // Every later loop over lashings is bounded by this count.
        Lashings = _configuration.Defaults.Lashings
            .Select(lashing => new LashingInputRowViewModel(lashing.Number))
            .ToArray();
        foreach (var input in new[]
        {
            Lpp, Beam, Speed, Gm, CargoMass, Friction,
            WindExposedAreaTransverse, WindExposedAreaLongitudinal,
            SeaExposedAreaTransverse, SeaExposedAreaLongitudinal,
            TippingLeverArm, StabilityLeverArm
        })
        {
            input.PropertyChanged += OnNumericInputChanged;
        }

        foreach (var lashing in Lashings)
            lashing.Changed += OnLashingChanged;

        // This must run after Lashings is built, because ApplyDefaultLashings indexes into it. The
        // handlers are already attached, but _isUpdating suppresses them until the single
        // Recalculate at the end.
        LoadInitialInputs();
    }

    private void OnNumericInputChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to Input or Value recalculate. Other property notifications from
        // NumericInput are ignored.
        if (e.PropertyName == nameof(NumericInput.Input) || e.PropertyName == nameof(NumericInput.Value))
            RequestRecalculation();
    }

    private void OnLashingChanged()
    {
        RequestRecalculation();
    }

    /// <summary>
    /// Recalculates when the view model is not applying a bulk update.
    /// </summary>
    private void RequestRecalculation()
    {
        if (!_isUpdating)
            Recalculate();
    }

    /// <summary>
    /// Applies configured defaults to the editable view state.
    /// </summary>
    private void LoadInitialInputs()
    {
        var defaults = _configuration.Defaults;
        // The flag is cleared in finally so an exception in any loader cannot leave recalculation
        // permanently suppressed.
        _isUpdating = true;
        try
        {
            ReloadVesselInputs(defaults);
            ApplyCargoInputs(defaults);
            ApplyDefaultSelections(defaults);
            ApplyDefaultLashings(defaults);
        }
        finally
        {
            _isUpdating = false;
        }

        // One recalculation covers all the defaults applied above.
        Recalculate();
    }

    /// <summary>
    /// Reloads vessel values from the active Rhino document.
    /// </summary>
    /// <param name="defaults">Configured input defaults used as fallback values.</param>
    private void ReloadVesselInputs(LashingDefaultConfig defaults)
    {
        ApplyVesselInputs(defaults, _documentService.GetShipData(RhinoDoc));
    }

    /// <summary>
    /// Applies vessel values from ship data with configured fallbacks.
    /// </summary>
    /// <param name="defaults">Configured input defaults used as fallback values.</param>
    /// <param name="shipData">Vessel data read from the active Rhino document.</param>
    private void ApplyVesselInputs(LashingDefaultConfig defaults, ShipData shipData)
    {
        VesselName = ChooseText(shipData.Name, defaults.VesselName);
        // The vessel id always comes from configuration and is never read from ship data.
        VesselId = defaults.VesselId;
        // ChooseValue treats zero, negative and NaN drawing values as missing and uses the
        // configured default instead. A drawing value of 0 therefore never reaches the input.
        SetNumericInput(Lpp, ChooseValue(shipData.Lpp, defaults.Lpp));
        SetNumericInput(Beam, ChooseValue(shipData.Beam, defaults.Beam));
        SetNumericInput(Speed, ChooseValue(shipData.Speed, defaults.Speed));
        SetNumericInput(Gm, ChooseValue(shipData.Gm, defaults.Gm));
    }

    /// <summary>
    /// Applies cargo defaults to the cargo and exposed-area inputs.
    /// </summary>
    /// <param name="defaults">Configured input defaults.</param>
    private void ApplyCargoInputs(LashingDefaultConfig defaults)
    {
        CargoName = defaults.CargoName;
        SetNumericInput(CargoMass, defaults.CargoMass);
        SetNumericInput(Friction, defaults.Friction);
        SetNumericInput(WindExposedAreaTransverse, defaults.WindExposedAreaTransverse);
        SetNumericInput(WindExposedAreaLongitudinal, defaults.WindExposedAreaLongitudinal);
        SetNumericInput(SeaExposedAreaTransverse, defaults.SeaExposedAreaTransverse);
        SetNumericInput(SeaExposedAreaLongitudinal, defaults.SeaExposedAreaLongitudinal);
        SetNumericInput(TippingLeverArm, defaults.TippingLeverArm);
        SetNumericInput(StabilityLeverArm, defaults.StabilityLeverArm);
    }

    /// <summary>
    /// Applies selected combo values from configured defaults.
    /// </summary>
    /// <param name="defaults">Configured input defaults.</param>
    private void ApplyDefaultSelections(LashingDefaultConfig defaults)
    {
        SelectedCalculationMethod = defaults.SelectedCalculationMethod;
        SelectedVerticalPosition = defaults.SelectedVerticalPosition;
        SelectedLongitudinalPosition = defaults.SelectedLongitudinalPosition;
    }

    /// <summary>
    /// Applies configured defaults to every lashing input row.
    /// </summary>
    /// <param name="defaults">Configured input defaults.</param>
    private void ApplyDefaultLashings(LashingDefaultConfig defaults)
    {
        for (var index = 0; index < Lashings.Count; index++)
        {
            // Rows were created from this same defaults list in the constructor, so index i of
            // Lashings lines up with index i of defaults.Lashings.
            ApplyConfiguredLashing(Lashings[index], defaults.Lashings[index]);
        }
    }

    /// <summary>
    /// Chooses a non-empty text value.
    /// </summary>
    /// <param name="value">Primary text value.</param>
    /// <param name="fallback">Fallback text value.</param>
    /// <returns>The available text value.</returns>
    private static string ChooseText(string? value, string fallback)
    {
        // Whitespace-only text counts as missing and falls back.
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    /// <summary>
    /// Chooses a positive numeric value.
    /// </summary>
    /// <param name="value">Primary numeric value.</param>
    /// <param name="fallback">Fallback numeric value.</param>
    /// <returns>The available numeric value.</returns>
    private static double ChooseValue(double value, double fallback)
    {
        return value > 0 ? value : fallback;
    }

    /// <summary>
    /// Applies configured values to one lashing input row.
    /// </summary>
    /// <param name="lashing">Target lashing input row.</param>
    /// <param name="configuration">Configured lashing defaults.</param>
    private static void ApplyConfiguredLashing(LashingInputRowViewModel lashing, LashingInputDefaultConfig configuration)
    {
        SetNumericInput(lashing.MaxSecuringLoad, configuration.MaxSecuringLoad);
        SetNumericInput(lashing.VerticalAngle, configuration.VerticalAngle);
        SetNumericInput(lashing.HorizontalAngle, configuration.HorizontalAngle);
        SetNumericInput(lashing.HorizontalDistance, configuration.HorizontalDistance);
        lashing.TransverseDirectionCode = configuration.TransverseDirectionCode;
        lashing.LongitudinalDirectionCode = configuration.LongitudinalDirectionCode;
    }

    /// <summary>
    /// Creates the core calculation input object from the current view state.
    /// </summary>
    /// <returns>Calculation input containing vessel, cargo, and lashing values.</returns>
    private LashingReportInput CreateCalculationInput()
    {
        // The calculation method passes through LashingCodeMapper, while the two position values
        // are passed as raw ints.
        return new LashingReportInput
        {
            SelectedCalculationMethod = LashingCodeMapper.ToCalculationMethod(SelectedCalculationMethod),
            SelectedVerticalPosition = SelectedVerticalPosition,
            SelectedLongitudinalPosition = SelectedLongitudinalPosition,
            Lpp = GetInputValue(Lpp),
            Beam = GetInputValue(Beam),
            Speed = GetInputValue(Speed),
            Gm = GetInputValue(Gm),
            CargoMass = GetInputValue(CargoMass),
            Friction = GetInputValue(Friction),
            WindExposedAreaTransverse = GetInputValue(WindExposedAreaTransverse),
            WindExposedAreaLongitudinal = GetInputValue(WindExposedAreaLongitudinal),
            SeaExposedAreaTransverse = GetInputValue(SeaExposedAreaTransverse),
            SeaExposedAreaLongitudinal = GetInputValue(SeaExposedAreaLongitudinal),
            TippingLeverArm = GetInputValue(TippingLeverArm),
            StabilityLeverArm = GetInputValue(StabilityLeverArm),
            Lashings = MapLashings()
        };
    }

    /// <summary>
    /// Maps editable lashing rows to core lashing input objects.
    /// </summary>
    /// <returns>Immutable lashing calculation inputs.</returns>
    private LashingInputData[] MapLashings()
    {
        // The output order follows the row order, so index i here matches Lashings[i].
        var lashings = new LashingInputData[Lashings.Count];

        for (var index = 0; index < Lashings.Count; index++)
        {
            lashings[index] = MapLashing(Lashings[index]);
        }

        return lashings;
    }

    /// <summary>
    /// Maps one editable lashing row to a core lashing input object.
    /// </summary>
    /// <param name="lashing">Editable lashing input row.</param>
    /// <returns>Immutable lashing calculation input.</returns>
    private static LashingInputData MapLashing(LashingInputRowViewModel lashing)
    {
        return new LashingInputData
        {
            Number = lashing.Number,
            MaxSecuringLoad = GetInputValue(lashing.MaxSecuringLoad),
            VerticalAngle = GetInputValue(lashing.VerticalAngle),
            HorizontalAngle = GetInputValue(lashing.HorizontalAngle),
            HorizontalDistance = GetInputValue(lashing.HorizontalDistance),
            TransverseDirection = LashingCodeMapper.ToTransverseDirection(lashing.TransverseDirectionCode),
            LongitudinalDirection = LashingCodeMapper.ToLongitudinalDirection(lashing.LongitudinalDirectionCode)
        };
    }

    /// <summary>
    /// Creates UI choices from configured choice values.
    /// </summary>
    /// <param name="choices">Configured choice entries.</param>
    /// <returns>UI choice entries.</returns>
    private static IReadOnlyList<LashingChoice> CreateChoices(IEnumerable<LashingChoiceConfig> choices)
    {
        return choices.Select(choice => new LashingChoice(choice.Value, choice.Label)).ToArray();
    }

    /// <summary>
    /// Sets a numeric input from a nullable value using stable decimal formatting.
    /// </summary>
    /// <param name="input">Target numeric input.</param>
    /// <param name="value">Numeric value to assign, or <c>null</c> to clear input.</param>
    private static void SetNumericInput(NumericInput input, double? value)
    {
        // Invariant culture keeps "." as the decimal separator whatever the user's locale. "0.###"
        // keeps at most three decimals and drops trailing zeros, so 12.34567 becomes "12.346" and
        // 5.0 becomes "5". The value re-parsed from Input can therefore differ slightly from the
        // source value. A null value clears the field.
        input.Input = value.HasValue
            ? value.Value.ToString("0.###", CultureInfo.InvariantCulture)
            : string.Empty;
    }

    /// <summary>
    /// Recalculates the current lashing snapshot.
    /// </summary>
    private void Recalculate()
    {
        Snapshot = _calculator.Calculate(CreateCalculationInput());
    }

    /// <summary>
    /// Creates the data payload used by cargo lashing layouts.
    /// </summary>
    /// <returns>Field names and formatted values.</returns>
    private IReadOnlyDictionary<string, string> CreateLayoutData()
    {
        // Keys are compared case-insensitively. Lashing keys below are assigned through the
        // indexer, so a key that matches an existing one replaces its value instead of throwing.
        var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Input.Vessel.Type"] = NormalizeText(VesselName),
            ["Input.Vessel.Lpp"] = FormatNumber(GetInputValue(Lpp)),
            ["Input.Vessel.Beam"] = FormatNumber(GetInputValue(Beam)),
            ["Input.Vessel.Speed"] = FormatNumber(GetInputValue(Speed)),
            ["Input.Vessel.Gm"] = FormatNumber(GetInputValue(Gm)),
            ["Input.Cargo.Name"] = NormalizeText(CargoName),
            ["Input.Cargo.Mass"] = FormatNumber(GetInputValue(CargoMass)),
            ["Input.Cargo.Friction"] = FormatNumber(GetInputValue(Friction)),
            ["Input.Cargo.WindExposedAreaTransverse"] = FormatNumber(GetInputValue(WindExposedAreaTransverse)),
            ["Input.Cargo.WindExposedAreaLongitudinal"] = FormatNumber(GetInputValue(WindExposedAreaLongitudinal)),
            ["Input.Cargo.SeaExposedAreaTransverse"] = FormatNumber(GetInputValue(SeaExposedAreaTransverse)),
            ["Input.Cargo.SeaExposedAreaLongitudinal"] = FormatNumber(GetInputValue(SeaExposedAreaLongitudinal)),
            ["Input.Cargo.TippingLeverArm"] = FormatNumber(GetInputValue(TippingLeverArm)),
            ["Input.Cargo.StabilityLeverArm"] = FormatNumber(GetInputValue(StabilityLeverArm)),
            ["Input.Cargo.CalculationMethod"] = GetChoiceLabel(CalculationMethods, SelectedCalculationMethod),
            ["Input.Cargo.VerticalPosition"] = GetChoiceLabel(VerticalPositions, SelectedVerticalPosition),
            ["Input.Cargo.LongitudinalPosition"] = GetChoiceLabel(LongitudinalPositions, SelectedLongitudinalPosition),
            ["Result.ActualTransverseForce"] = FormatNumber(Snapshot.TransverseForce, "0"),
            ["Result.ActualLongitudinalForce"] = FormatNumber(Snapshot.LongitudinalForce, "0"),
            ["Result.ActualTippingMoment"] = FormatNumber(Snapshot.TippingMoment, "0"),
            ["Result.TransverseCapacityPort"] = FormatNumber(Snapshot.TransverseCapacityPort, "0"),
            ["Result.TransverseCapacityPortStatus"] = NormalizeText(Snapshot.TransverseCapacityPortStatus),
            ["Result.TransverseCapacityStarboard"] = FormatNumber(Snapshot.TransverseCapacityStarboard, "0"),
            ["Result.TransverseCapacityStarboardStatus"] = NormalizeText(Snapshot.TransverseCapacityStarboardStatus),
            ["Result.LongitudinalCapacityForward"] = FormatNumber(Snapshot.LongitudinalCapacityForward, "0"),
            ["Result.LongitudinalCapacityForwardStatus"] = NormalizeText(Snapshot.LongitudinalCapacityForwardStatus),
            ["Result.LongitudinalCapacityAft"] = FormatNumber(Snapshot.LongitudinalCapacityAft, "0"),
            ["Result.LongitudinalCapacityAftStatus"] = NormalizeText(Snapshot.LongitudinalCapacityAftStatus),
            ["Result.TippingCapacityPort"] = FormatNumber(Snapshot.TippingCapacityPort, "0"),
            ["Result.TippingCapacityPortStatus"] = NormalizeText(Snapshot.TippingCapacityPortStatus),
            ["Result.TippingCapacityStarboard"] = FormatNumber(Snapshot.TippingCapacityStarboard, "0"),
            ["Result.TippingCapacityStarboardStatus"] = NormalizeText(Snapshot.TippingCapacityStarboardStatus),
            ["Result.TransverseAcceleration"] = FormatNumber(Snapshot.TransverseAcceleration, "0.00"),
            ["Result.VerticalAcceleration"] = FormatNumber(Snapshot.VerticalAcceleration, "0.00"),
            ["Result.LongitudinalAcceleration"] = FormatNumber(Snapshot.LongitudinalAcceleration, "0.00"),
            ["Result.WarningMessage"] = Snapshot.Messages.Count == 0 ? "   " : string.Join("\n", Snapshot.Messages),
        };

        // Each row writes six fields keyed by its lashing number, so row numbers should be
        // distinct to avoid one row replacing another's values.
        foreach (var lashing in Lashings)
        {
            data[UserTextKeys.LashingLayoutFields.LashingMaxSecuringLoad(lashing.Number)] = FormatNumber(GetInputValue(lashing.MaxSecuringLoad));
            data[UserTextKeys.LashingLayoutFields.LashingVerticalAngle(lashing.Number)] = FormatNumber(GetInputValue(lashing.VerticalAngle));
            data[UserTextKeys.LashingLayoutFields.LashingHorizontalAngle(lashing.Number)] = FormatNumber(GetInputValue(lashing.HorizontalAngle));
            data[UserTextKeys.LashingLayoutFields.LashingHorizontalDistance(lashing.Number)] = FormatNumber(GetInputValue(lashing.HorizontalDistance));
            data[UserTextKeys.LashingLayoutFields.LashingTransverseDirection(lashing.Number)] = GetChoiceLabel(TransverseDirections, lashing.TransverseDirectionCode);
            data[UserTextKeys.LashingLayoutFields.LashingLongitudinalDirection(lashing.Number)] = GetChoiceLabel(LongitudinalDirections, lashing.LongitudinalDirectionCode);
        }

        return data;
    }

    /// <summary>
    /// Reads valid cargo and vessel information from the active Rhino document.
    /// </summary>
    private void ReadCargoAndVesselInfo()
    {
        if (SelectedCargo == null)
        {
            return;
        }
        
        // Without a selected or valid cargo, the read is skipped silently. No inputs change and no
        // message is shown.
        if(!_cargoService.IsValidCargo(RhinoDoc, SelectedCargo.Id, out var cargoObject, out _))
        {
            return;
        }

        var messages = new List<string>();
        _isUpdating = true;
        try
        {
            // Vessel values are reloaded from the document even when the cargo input or lashing
            // sync below reports a problem.
            ReloadVesselInputs(_configuration.Defaults);
            AddMessage(messages, ApplySelectedCargoInputs());
            // Each step returns its own user message. Empty ones are skipped, and all messages are
            // shown together after recalculation.
            AddMessage(messages, SyncLashingInputsFromCargo(cargoObject));
        }
        finally
        {
            _isUpdating = false;
        }

        // The recalculation happens once, after all inputs are applied, and before the messages
        // are shown.
        Recalculate();
        ShowReadCargoInfoMessage(messages);
    }

    /// <summary>
    /// Applies cargo inputs from the selected cargo.
    /// </summary>
    /// <returns>A user-facing result message.</returns>
    private string ApplySelectedCargoInputs()
    {
        // Callers reach this only after ReadCargoAndVesselInfo has checked SelectedCargo for null.
        var cargoInput = _cargoService.GetCargoInputForLashing(RhinoDoc, SelectedCargo!.Id);
        if (cargoInput == null)
        {
            // On a failed read, every cargo field keeps its previous value. Only this message
            // reports the failure.
            return $"Unable to read cargo inputs from cargo '{SelectedCargo.Items}'. Cargo inputs were left unchanged!";
        }

        CargoName = cargoInput.CargoName;
        SetNumericInput(CargoMass, cargoInput.CargoMass);
        SetNumericInput(Friction, cargoInput.Friction);
        SetNumericInput(WindExposedAreaTransverse, cargoInput.WindExposedAreaTransverse);
        SetNumericInput(WindExposedAreaLongitudinal, cargoInput.WindExposedAreaLongitudinal);
        SetNumericInput(SeaExposedAreaTransverse, cargoInput.SeaExposedAreaTransverse);
        SetNumericInput(SeaExposedAreaLongitudinal, cargoInput.SeaExposedAreaLongitudinal);
        SetNumericInput(TippingLeverArm, cargoInput.TippingLeverArm);
        SetNumericInput(StabilityLeverArm, cargoInput.StabilityLeverArm);
        // Positions are taken from the cargo, but the calculation method keeps its current
        // selection.
        SelectedVerticalPosition = cargoInput.SelectedVerticalPosition;
        SelectedLongitudinalPosition = cargoInput.SelectedLongitudinalPosition;
        return $"Synced cargo inputs from cargo '{SelectedCargo.Items}' into cargo input!";
    }

    /// <summary>
    /// Synchronizes lashing inputs from chain and stopper objects inside the cargo block.
    /// </summary>
    /// <param name="cargo">Cargo block instance.</param>
    /// <returns>A user-facing synchronization result message.</returns>
    private string SyncLashingInputsFromCargo(InstanceObject cargo)
    {
        var syncedLashings = _lashingCargoInfoService.GetLashingInputs(cargo);
        // Extra scanned items beyond the fixed row count are dropped. For example, 7 scanned
        // objects and 5 rows update rows 0 to 4, and the message below reports the 7 that were
        // found.
        var updatedCount = Math.Min(syncedLashings.Count, Lashings.Count);

        for (var index = 0; index < updatedCount; index++)
        {
            ApplySyncedLashingInput(Lashings[index], syncedLashings[index]);
        }

        // Rows past the synced count are cleared so stale values from an earlier read are not
        // carried into the calculation. With no scanned items, this resets every row.
        ResetLashingInputsFromIndex(updatedCount);

        if (updatedCount == 0)
            return $"No lashing chains or stoppers were found inside cargo '{SelectedCargo!.Items}'. All lashing inputs were reset!";

        if (syncedLashings.Count > updatedCount)
            return $"Found {syncedLashings.Count} lashing chain/stopper object(s) in cargo '{SelectedCargo!.Items}', but only able to sync the first {updatedCount} item(s)!";

        return $"Synced {updatedCount} lashing chain/stopper object(s) from cargo '{SelectedCargo!.Items}' into lashing input!";
    }

    /// <summary>
    /// Applies one scanned lashing dataset to an editable lashing row.
    /// </summary>
    /// <param name="lashing">Target lashing input row.</param>
    /// <param name="lashingData">Scanned lashing data.</param>
    private void ApplySyncedLashingInput(LashingInputRowViewModel lashing, SyncedLashingData lashingData)
    {
        SetNumericInput(lashing.MaxSecuringLoad, lashingData.MaxLoadCapacity);
        SetNumericInput(lashing.VerticalAngle, lashingData.Alpha);
        SetNumericInput(lashing.HorizontalAngle, lashingData.Beta);
        SetNumericInput(lashing.HorizontalDistance, lashingData.Distance);
        // The scanned direction enums are stored as the integer codes used by the direction
        // choices.
        lashing.TransverseDirectionCode = (int)lashingData.TransverseDirection;
        lashing.LongitudinalDirectionCode = (int)lashingData.LongitudinalDirection;
    }

    /// <summary>
    /// Clears editable lashing rows starting at a zero-based index.
    /// </summary>
    /// <param name="startIndex">First lashing row to reset.</param>
    private void ResetLashingInputsFromIndex(int startIndex)
    {
        for (var index = startIndex; index < Lashings.Count; index++)
        {
            var lashing = Lashings[index];
            SetNumericInput(lashing.MaxSecuringLoad, null);
            SetNumericInput(lashing.VerticalAngle, null);
            SetNumericInput(lashing.HorizontalAngle, null);
            SetNumericInput(lashing.HorizontalDistance, null);
            // Reset rows get direction code 1 rather than an empty value, because the direction
            // codes are plain ints with no empty state.
            lashing.TransverseDirectionCode = 1;
            lashing.LongitudinalDirectionCode = 1;
        }
    }

    /// <summary>
    /// Saves the current input data to the connected lashing parent group.
    /// </summary>
    private void SaveCurrentInputToLayout()
    {
        if (SelectedCargo != null)
            _cargoLashingLayoutService.UpdateLayoutData(RhinoDoc, _selectedCargo!.Id, CreateLayoutData());
    }

    /// <summary>
    /// Creates lashing layouts for the active Rhino document.
    /// </summary>
    private void CreateLayout()
    {
        if (SelectedCargo != null)
            _cargoLashingLayoutService.CreateLayout(RhinoDoc, _selectedCargo!.Id);
    }

    /// <summary>
    /// Refreshes lashing layout views for the active Rhino document.
    /// </summary>
    private void RefreshViews()
    {
        if (SelectedCargo != null)
            _cargoLashingLayoutService.RefreshLayoutViews(RhinoDoc, _selectedCargo!.Id);
    }

    /// <summary>
    /// Gets the numeric input value or zero when the input is empty.
    /// </summary>
    /// <param name="input">Numeric input to read.</param>
    /// <returns>Parsed input value or zero.</returns>
    private static double GetInputValue(NumericInput input)
    {
        // An empty or unparsable input counts as 0, so the calculator and layouts receive 0 rather
        // than a missing value. A null input also yields 0.
        return input?.Value ?? 0;
    }

    /// <summary>
    /// Lets the user select a valid lashed cargo and refreshes the view state.
    /// </summary>
    private void SelectCargo()
    {
        // Only a successful pick changes the selection. A cancelled or failed pick keeps the
        // previous cargo and its versions.
        if (_cargoLashingLayoutService.SelectValidLashedCargo(RhinoDoc, out var result) == Result.Success)
            SelectedCargo = result;
    }

    /// <summary>
    /// Formats numeric report values consistently.
    /// </summary>
    /// <param name="value">Numeric value to format.</param>
    /// <param name="format">Numeric format string.</param>
    /// <returns>Formatted numeric value.</returns>
    private static string FormatNumber(double value, string format = "0.###")
    {
        return value.ToString(format, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Resolves a display label for the selected configured choice.
    /// </summary>
    /// <param name="choices">Configured choice entries.</param>
    /// <param name="value">Selected numeric choice value.</param>
    /// <returns>Matching choice label, otherwise an empty string.</returns>
    private static string GetChoiceLabel(
        IReadOnlyList<LashingChoice> choices,
        int value)
    {
        // A value with no matching configured choice produces an empty label rather than an error.
        return choices.FirstOrDefault(choice => choice.Value == value)?.Label ?? string.Empty;
    }

    /// <summary>
    /// Normalizes nullable text to a non-nullable report value.
    /// </summary>
    /// <param name="value">Text value to normalize.</param>
    /// <returns>Trimmed text or an empty string.</returns>
    private static string NormalizeText(string? value)
    {
        return value?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Adds a non-empty operation message to the message list.
    /// </summary>
    /// <param name="messages">Message list to update.</param>
    /// <param name="message">Message to add.</param>
    private static void AddMessage(ICollection<string> messages, string message)
    {
        if (!string.IsNullOrWhiteSpace(message))
        {
            messages.Add(message);
        }
    }

    /// <summary>
    /// Shows a notification when read-cargo-info changed or skipped values.
    /// </summary>
    /// <param name="messages">User-facing operation messages.</param>
    private void ShowReadCargoInfoMessage(IReadOnlyCollection<string> messages)
    {
        if (messages.Count == 0)
        {
            return;
        }

        var message = string.Join(Environment.NewLine, messages);
        // All messages are shown in one notification, one per line.
        _userNotificationService.ShowInfo(message, NotificationTitle);
    }

    /// <summary>
    /// Reloads the version list for the currently selected cargo.
    /// </summary>
    private void ReloadVersionsForSelectedCargo()
    {
        Versions.Clear();
        // The collection is cleared before the selection. Setting null here does not apply
        // anything because of the null check in the SelectedVersion setter.
        SelectedVersion = null;
        if (SelectedCargo == null)
            return;
        var versions = _versionService.LoadVersions(RhinoDoc, SelectedCargo.Id);
        foreach (var version in versions)
            Versions.Add(version);
    }

    /// <summary>
    /// Persists the current input as a new version.
    /// </summary>
    private void SaveAsNewVersion()
    {
        if (SelectedCargo == null)
            return;
        var name = BuildVersionName();
        // A null result means nothing was saved, so the list and the selection stay as they are.
        var savedVersion = _versionService.SaveAsNewVersion(RhinoDoc, SelectedCargo.Id, CreateCalculationInput(), name);
        if (savedVersion == null)
            return;
        Versions.Add(savedVersion);
        // Selecting the saved version goes through the SelectedVersion setter, which applies it
        // back to the view.
        SelectedVersion = savedVersion;
    }

    /// <summary>
    /// Overwrites the selected version with the current input.
    /// </summary>
    private void OverwriteCurrentVersion()
    {
        if (SelectedCargo == null || SelectedVersion == null)
            return;
        var versionId = SelectedVersion.Id;
        if (!_versionService.OverwriteVersion(RhinoDoc, SelectedCargo.Id, versionId, CreateCalculationInput()))
            return;
        // A second CreateCalculationInput call builds a separate object for the in-memory version.
        // The entry is updated in place, and only after the service reports success, so the list
        // still matches what was stored if the overwrite fails.
        SelectedVersion.Input = CreateCalculationInput();
        SelectedVersion.ModifiedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Deletes the selected version.
    /// </summary>
    private void DeleteSelectedVersion()
    {
        if (SelectedCargo == null || SelectedVersion == null)
            return;
        // The entry is removed from the list only after the service confirms the delete.
        if (!_versionService.DeleteVersion(RhinoDoc, SelectedCargo.Id, SelectedVersion.Id))
            return;
        Versions.Remove(SelectedVersion);
        // Clearing the selection does not reset the inputs. They keep the deleted version's values
        // until something else changes them.
        SelectedVersion = null;
    }

    /// <summary>
    /// Builds a new version display name from the current timestamp.
    /// </summary>
    /// <returns>Version display name.</returns>
    private string BuildVersionName()
    {
        // Local time at one-second resolution is used. The name is not checked against existing
        // versions here.
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        return $"Version {timestamp}";
    }
}
