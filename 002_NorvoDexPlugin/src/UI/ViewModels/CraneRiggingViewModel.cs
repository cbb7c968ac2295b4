/*
 * Drives a Rhino panel for rigging a picked cargo block to one or both cranes. The panel turns
 * sling lengths, spreader choices and angle or height texts into service calls, and shows the
 * outcome in StatusText. The chosen cargo id, the cached has-rigging flag and the set of crane ids
 * loaded from the document decide which commands are enabled. Each setter that feeds a CanExecute
 * check calls UpdateCanExecute on the matching RelayCommand. Picking a cargo sets the id first and
 * then refreshes the rigging state. A successful create, delete or angle change reloads the cranes
 * and raises RiggingChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using NorvoDex.Core.Config;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Models.Cargo;
using NorvoDex.Core.Utils;
using NorvoDex.Plugin.Services;
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils.SelectionUtils;
using Eto.Forms;
using Rhino.DocObjects;
using NorvoDex.Core.Models;
using Rhino;
using Rhino.Geometry;

namespace NorvoDex.Plugin.UI.ViewModels
{
    /// <summary>
    /// Holds no document geometry itself; every change to the model goes through the injected
    /// services, with _documentContext.Doc read at each call.
    /// </summary>
    public sealed class CraneRiggingViewModel : NorvoDex.Core.Models.ModelBase
    {
        /// <summary>
        /// Raised only after CreateRigging, ClearRigging or ApplyCargoAndRigAngle reports success,
        /// and only after crane availability has been reloaded; a height change never raises it.
        /// </summary>
        public event EventHandler RiggingChanged;
        private readonly DocumentContext _documentContext;
        private readonly ICraneInfoService _craneInfoService;
        private readonly ICraneRiggingService _craneRiggingService;
        private readonly ICraneRiggingUpdateService _craneRiggingUpdateService;
        private readonly ICraneRiggingBuilderService _craneRiggingBuilderService;
        private readonly ISelectionService _selectionService;
        private readonly ICargoService _cargoService;
        private readonly IDialogService _dialogService;
        private readonly IDocumentService _documentService;
        /// <summary>
        /// Crane ids found by the last LoadCranes call; a crane option is usable only if every one
        /// of its ids is in this set.
        /// </summary>
        private readonly HashSet<int> _availableCraneIds = new();
        private CraneSelectionOption _selectedCraneSelection;
        private string _statusText = "Ready";
        private RiggingMoveAngle _selectedRiggingMoveAngle = RiggingMoveAngle.FreeAngle;
        private bool _keepRigAtCurrentHeight = true;
        private RiggingType _selectedRiggingType;
        /// <summary>
        /// Lengths, tolerance and weight are kept as raw text for binding and parsed with
        /// TryParseDoubleInvariant only when a command is checked or run.
        /// </summary>
        private string _slingLengthToCargoMm = "5000";
        private bool _isThreeSpreaderFieldsEnabled = false;
        private string _slingLengthSpreaderToHookMm = "0";
        private string _slingLengthTopToLowerMm = "0";
        private string _slingLengthToleranceMm = "500";
        private bool _isSlingLengthToleranceEnabled = true;
        private string _slingsWeightTons = "0.05";
        private SpreaderOptionItem _selectedTopSpreader;
        private SpreaderOptionItem _selectedCraneSpreader;
        private bool _isSpreaderFieldsEnabled;
        private bool _isTopSpreaderEnabled;
        private bool _isLowerSpreaderEnabled;
        /// <summary>
        /// Guid.Empty means no cargo has been picked; the apply, delete, angle, height and
        /// lifting-point checks all return false while it is empty.
        /// </summary>
        private Guid _selectedCargoId = Guid.Empty;
        private string _selectedCargoLabel = "(none)";
        private string _cargoAngleDeg = "0";
        private string _cargoHeightAboveHatchMm = "0";
        /// <summary>
        /// Cached result of HasRigging for the current cargo; only RefreshHasRigging writes it, and
        /// it gates delete and height and picks the action label.
        /// </summary>
        private bool _hasRigging;
        private bool _slingsCorrection;
        private bool _bellySlings;

        /// <summary>
        /// Every dependency is required and a null one throws ArgumentNullException. The order of
        /// the body matters: _documentService must be set before GetVesselIdentifier runs, and all
        /// commands must exist before UpdateSpreaderAvailability, because the spreader setters cast
        /// and update them.
        /// </summary>
        public CraneRiggingViewModel(
            DocumentContext documentContext,
            ICraneInfoService craneInfoService,
            ICraneRiggingService craneRiggingService,
            ICraneRiggingUpdateService craneRiggingUpdateService,
            ICraneRiggingBuilderService craneRiggingBuilderService,
            ISelectionService selectionService,
            ICargoService cargoService,
            IDialogService dialogService,
            IDocumentService documentService)
        {
            _documentContext = documentContext ?? throw new ArgumentNullException(nameof(documentContext));
            _craneInfoService = craneInfoService ?? throw new ArgumentNullException(nameof(craneInfoService));
            _craneRiggingService = craneRiggingService ?? throw new ArgumentNullException(nameof(craneRiggingService));
            _craneRiggingUpdateService = craneRiggingUpdateService ?? throw new ArgumentNullException(nameof(craneRiggingUpdateService));
            _craneRiggingBuilderService = craneRiggingBuilderService ?? throw new ArgumentNullException(nameof(craneRiggingBuilderService));
            _selectionService = selectionService ?? throw new ArgumentNullException(nameof(selectionService));
            _cargoService = cargoService ?? throw new ArgumentNullException(nameof(cargoService));
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            _documentService = documentService ?? throw new ArgumentNullException(nameof(documentService));
            // The combined option needs both crane 1 and crane 2 to be present in the document
            // before it can be applied.
            CraneSelections = new[]
            {
                new CraneSelectionOption("Crane 1", new[] { 1 }),
                new CraneSelectionOption("Crane 2", new[] { 2 }),
                new CraneSelectionOption("Crane 1 + 2", new[] { 1, 2 })
            };
            _selectedCraneSelection = CraneSelections[0];
            // Lists every RiggingMoveAngle value so the picker always matches the enum.
            RiggingMoveAngles = Enum.GetValues(typeof(RiggingMoveAngle))
                .Cast<RiggingMoveAngle>()
                .ToList();
            RiggingTypes = new ObservableCollection<RiggingType>
            {
                RiggingType.SlingsOnly,
                RiggingType.OneSpreader,
                RiggingType.TwoSpreaders,
                RiggingType.ThreeSpreaders
            };
            // An empty string comes back when the vessel lookup throws, so the filter below still
            // runs.
            var vesselIdentifier = GetVesselIdentifier();
            // Only spreader options that report support for this vessel are offered; the list is
            // fixed for the life of the view model.
            SpreaderOptions = SpreaderOptionsConfigProvider.Get()
                .Where(option => option.SupportsVessel(vesselIdentifier))
                .ToArray();
            PickCargoCommand = new RelayCommand(PickCargo);
            EditLiftingPointsCommand = new RelayCommand(
                OpenLiftingPointEditor,
                () => CanEditLiftingPoints);
            // The top spreader dialog gets the spreader-to-hook length and the lower one gets the
            // top-to-lower length, each as the wire length above that spreader.
            OpenTopSpreaderLiftingPointsCommand = new RelayCommand(
                () => OpenSpreaderLiftingPoints(SelectedTopSpreader, SlingLengthSpreaderToHookMm),
                () => CanOpenTopSpreaderLiftingPoints);
            OpenLowerSpreaderLiftingPointsCommand = new RelayCommand(
                () => OpenSpreaderLiftingPoints(SelectedCraneSpreader, SlingLengthTopToLowerMm),
                () => CanOpenLowerSpreaderLiftingPoints);
            ApplyRiggingCommand = new RelayCommand(ApplyRigging, () => CanApplyRigging);
            DeleteRiggingCommand = new RelayCommand(DeleteRigging, () => CanDeleteRigging);
            SetCargoAngleCommand = new RelayCommand(SetCargoAndRiggingAngle, () => CanSetCargoAndRiggingAngle);
            ApplyCargoHeightCommand = new RelayCommand(ApplyCargoHeight, () => CanApplyCargoHeight);

            // The SelectedRiggingType setter is not run here, so IsSpreaderFieldsEnabled,
            // IsThreeSpreaderFieldsEnabled and IsSlingLengthToleranceEnabled keep their field
            // defaults until the type is changed. The spreader flags and selections, however, are
            // derived from the current type right away.
            UpdateSpreaderAvailability();
            RefreshCraneAvailability();
        }

        public string StatusText
        {
            get => _statusText;
            // Null is stored as an empty string so bindings never see null.
            private set => SetProperty(ref _statusText, value ?? string.Empty);
        }

        public ICommand PickCargoCommand { get; }
        public ICommand EditLiftingPointsCommand { get; }
        public ICommand OpenTopSpreaderLiftingPointsCommand { get; }
        public ICommand OpenLowerSpreaderLiftingPointsCommand { get; }
        public ICommand ApplyRiggingCommand { get; }
        public ICommand DeleteRiggingCommand { get; }

        /// <summary>
        /// Switches the main button between creating and updating once RefreshHasRigging has found
        /// rigging on the current cargo.
        /// </summary>
        public string RiggingActionText => _hasRigging ? "Update lift" : "Lift";
        public ICommand SetCargoAngleCommand { get; }
        public ICommand ApplyCargoHeightCommand { get; }
        public IReadOnlyList<RiggingMoveAngle> RiggingMoveAngles { get; }
        public ObservableCollection<RiggingType> RiggingTypes { get; }
        public IReadOnlyList<SpreaderOptionItem> SpreaderOptions { get; }

        public bool IsTopSpreaderEnabled
        {
            get => _isTopSpreaderEnabled;
            private set
            {
                // The top spreader dialog check reads this flag, so that command is rechecked only
                // when the value actually changes.
                if (SetProperty(ref _isTopSpreaderEnabled, value))
                {
                    ((RelayCommand)OpenTopSpreaderLiftingPointsCommand).UpdateCanExecute();
                }
            }
        }

        public bool IsLowerSpreaderEnabled
        {
            get => _isLowerSpreaderEnabled;
            private set
            {
                if (SetProperty(ref _isLowerSpreaderEnabled, value))
                {
                    ((RelayCommand)OpenLowerSpreaderLiftingPointsCommand).UpdateCanExecute();
                }
            }
        }

        public SpreaderOptionItem SelectedTopSpreader
        {
            get => _selectedTopSpreader;
            set
            {
                // Both the dialog check and CanApplyRigging read the top spreader, so both
                // commands are rechecked.
                if (SetProperty(ref _selectedTopSpreader, value))
                {
                    ((RelayCommand)OpenTopSpreaderLiftingPointsCommand).UpdateCanExecute();
                    ((RelayCommand)ApplyRiggingCommand).UpdateCanExecute();
                }
            }
        }

        public SpreaderOptionItem SelectedCraneSpreader
        {
            get => _selectedCraneSpreader;
            set
            {
                // Both the lower dialog check and CanApplyRigging read this spreader, so both
                // commands are rechecked.
                if (SetProperty(ref _selectedCraneSpreader, value))
                {
                    ((RelayCommand)OpenLowerSpreaderLiftingPointsCommand).UpdateCanExecute();
                    ((RelayCommand)ApplyRiggingCommand).UpdateCanExecute();
                }
            }
        }

        public IReadOnlyList<CraneSelectionOption> CraneSelections { get; }

        public CraneSelectionOption SelectedCraneSelection
        {
            get => _selectedCraneSelection;
            set
            {
                // A different crane option may name a crane that is not loaded, so the apply check
                // must run again.
                if (SetProperty(ref _selectedCraneSelection, value))
                {
                    ((RelayCommand)ApplyRiggingCommand).UpdateCanExecute();
                }
            }
        }

        public RiggingMoveAngle SelectedRiggingMoveAngle
        {
            get => _selectedRiggingMoveAngle;
            set => SetProperty(ref _selectedRiggingMoveAngle, value);
        }

        public bool KeepRigAtCurrentHeight
        {
            get => _keepRigAtCurrentHeight;
            set => SetProperty(ref _keepRigAtCurrentHeight, value);
        }

        public RiggingType SelectedRiggingType
        {
            get => _selectedRiggingType;
            set
            {
                // On a change, the dependent enabled flags are recomputed before the spreader
                // selections are resolved, and the apply command is rechecked last so that it sees
                // the resolved spreaders.
                if (SetProperty(ref _selectedRiggingType, value))
                {
                    IsSpreaderFieldsEnabled = value != RiggingType.SlingsOnly;
                    IsThreeSpreaderFieldsEnabled = value == RiggingType.ThreeSpreaders;
                    // Tolerance is editable only for SlingsOnly and OneSpreader rigging; for
                    // TwoSpreaders and ThreeSpreaders the field is disabled, and ApplyRigging then
                    // skips its validation.
                    IsSlingLengthToleranceEnabled = value == RiggingType.SlingsOnly || value == RiggingType.OneSpreader;
                    UpdateSpreaderAvailability();
                    ((RelayCommand)ApplyRiggingCommand).UpdateCanExecute();
                }
            }
        }

        public string SlingLengthToCargoMm
        {
            get => _slingLengthToCargoMm;
            set
            {
                // Only this length is parsed by CanApplyRigging, so only its setter rechecks the
                // apply command; the other lengths are checked when ApplyRigging runs.
                if (SetProperty(ref _slingLengthToCargoMm, value ?? string.Empty))
                {
                    ((RelayCommand)ApplyRiggingCommand).UpdateCanExecute();
                }
            }
        }

        public string SlingLengthSpreaderToHookMm
        {
            get => _slingLengthSpreaderToHookMm;
            set => SetProperty(ref _slingLengthSpreaderToHookMm, value ?? string.Empty);
        }

        public string SlingLengthTopToLowerMm
        {
            get => _slingLengthTopToLowerMm;
            set => SetProperty(ref _slingLengthTopToLowerMm, value ?? string.Empty);
        }

        public string SlingLengthToleranceMm
        {
            get => _slingLengthToleranceMm;
            set => SetProperty(ref _slingLengthToleranceMm, value ?? string.Empty);
        }

        public bool IsSlingLengthToleranceEnabled
        {
            get => _isSlingLengthToleranceEnabled;
            private set => SetProperty(ref _isSlingLengthToleranceEnabled, value);
        }

        public bool IsThreeSpreaderFieldsEnabled
        {
            get => _isThreeSpreaderFieldsEnabled;
            private set => SetProperty(ref _isThreeSpreaderFieldsEnabled, value);
        }

        public string SlingsWeightTons
        {
            get => _slingsWeightTons;
            set => SetProperty(ref _slingsWeightTons, value ?? string.Empty);
        }

        public bool SlingsCorrection
        {
            get => _slingsCorrection;
            set => SetProperty(ref _slingsCorrection, value);
        }

        public bool BellySlings
        {
            get => _bellySlings;
            set => SetProperty(ref _bellySlings, value);
        }

        public string SelectedCargoLabel
        {
            get => _selectedCargoLabel;
            // Null falls back to the "(none)" placeholder rather than to an empty label.
            private set => SetProperty(ref _selectedCargoLabel, value ?? "(none)");
        }

        public string CargoAngleDeg
        {
            get => _cargoAngleDeg;
            set
            {
                // CanSetCargoAndRiggingAngle parses this text, so a change here rechecks the angle
                // command.
                if (SetProperty(ref _cargoAngleDeg, value ?? string.Empty))
                {
                    ((RelayCommand)SetCargoAngleCommand).UpdateCanExecute();
                }
            }
        }

        public string CargoHeightAboveHatchMm
        {
            get => _cargoHeightAboveHatchMm;
            set
            {
                // CanApplyCargoHeight parses this text, so a change here rechecks the height
                // command.
                if (SetProperty(ref _cargoHeightAboveHatchMm, value ?? string.Empty))
                {
                    ((RelayCommand)ApplyCargoHeightCommand).UpdateCanExecute();
                }
            }
        }

        public bool IsSpreaderFieldsEnabled
        {
            get => _isSpreaderFieldsEnabled;
            private set => SetProperty(ref _isSpreaderFieldsEnabled, value);
        }

        /// <summary>
        /// Checks, in order, that a cargo is picked, that the crane option is loaded, that the
        /// spreaders needed by the type are set, and that the cargo sling length is positive. For
        /// example, with ThreeSpreaders, a crane spreader chosen and no top spreader, it fails at
        /// the first spreader check.
        /// </summary>
        private bool CanApplyRigging
        {
            get
            {
                if (_selectedCargoId == Guid.Empty)
                {
                    return false;
                }

                if (!IsSelectionAvailable(SelectedCraneSelection))
                {
                    return false;
                }

                // OneSpreader and ThreeSpreaders rigging need a top spreader.
                if ((SelectedRiggingType == RiggingType.OneSpreader
                     || SelectedRiggingType == RiggingType.ThreeSpreaders)
                    && SelectedTopSpreader == null)
                {
                    return false;
                }

                // TwoSpreaders and ThreeSpreaders rigging need a crane spreader, so ThreeSpreaders
                // needs both.
                if ((SelectedRiggingType == RiggingType.TwoSpreaders
                     || SelectedRiggingType == RiggingType.ThreeSpreaders)
                    && SelectedCraneSpreader == null)
                {
                    return false;
                }

                // For example, "5000" passes, while "0", "-200" and "abc" all disable the command.
                return SlingLengthToCargoMm.TryParseDoubleInvariant(out var cargoLength)
                       && cargoLength > 0;
            }
        }

        /// <summary>
        /// Delete needs both a cargo and rigging found on it by the last refresh.
        /// </summary>
        private bool CanDeleteRigging => _selectedCargoId != Guid.Empty && _hasRigging;
        
        /// <summary>
        /// Unlike height, the angle can be set while the cargo has no rigging; any parsable number
        /// is accepted, including negative ones.
        /// </summary>
        private bool CanSetCargoAndRiggingAngle =>
            _selectedCargoId != Guid.Empty
            && CargoAngleDeg.TryParseDoubleInvariant(out _);

        /// <summary>
        /// Requires existing rigging as well as a parsable height.
        /// </summary>
        private bool CanApplyCargoHeight =>
            _selectedCargoId != Guid.Empty
            && _hasRigging
            && CargoHeightAboveHatchMm.TryParseDoubleInvariant(out _);

        private bool CanEditLiftingPoints =>
            _selectedCargoId != Guid.Empty;

        /// <summary>
        /// Needs both the enabled flag and a chosen spreader; the cargo selection is not checked
        /// here.
        /// </summary>
        private bool CanOpenTopSpreaderLiftingPoints =>
            IsTopSpreaderEnabled
            && SelectedTopSpreader != null;

        private bool CanOpenLowerSpreaderLiftingPoints =>
            IsLowerSpreaderEnabled
            && SelectedCraneSpreader != null;

        /// <summary>
        /// Maps the type to which spreaders are needed: SlingsOnly needs none, OneSpreader needs
        /// the top one, TwoSpreaders needs the lower one, and ThreeSpreaders needs both. The flags
        /// are set before the selections so that the dialog commands are rechecked against the new
        /// flags.
        /// </summary>
        private void UpdateSpreaderAvailability()
        {
            var requiresTop = SelectedRiggingType == RiggingType.OneSpreader
                              || SelectedRiggingType == RiggingType.ThreeSpreaders;
            var requiresLower = SelectedRiggingType == RiggingType.TwoSpreaders
                                || SelectedRiggingType == RiggingType.ThreeSpreaders;

            IsTopSpreaderEnabled = requiresTop;
            IsLowerSpreaderEnabled = requiresLower;
            SelectedTopSpreader = ResolveSpreaderSelection(requiresTop, SelectedTopSpreader);
            SelectedCraneSpreader = ResolveSpreaderSelection(requiresLower, SelectedCraneSpreader);
        }

        /// <summary>
        /// Returns null when the spreader is not needed. A missing or unlisted choice becomes the
        /// first offered option, or null if none are offered. For example, going from OneSpreader
        /// to TwoSpreaders clears the top spreader and defaults the lower one to the first option.
        /// </summary>
        private SpreaderOptionItem ResolveSpreaderSelection(
            bool enabled,
            SpreaderOptionItem current)
        {
            if (!enabled)
            {
                return null;
            }

            if (current == null || !SpreaderOptions.Contains(current))
            {
                return SpreaderOptions.FirstOrDefault();
            }

            return current;
        }

        private string GetVesselIdentifier()
        {
            // Any exception is swallowed so that a failed lookup cannot break construction.
            try
            {
                return _documentService.GetShipIdentifier(_documentContext.Doc);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Queries the service for the current cargo id, so it must run after that id is set.
        /// </summary>
        private void RefreshHasRigging()
        {
            var hasRigging = _craneRiggingService.HasRigging(_documentContext.Doc, _selectedCargoId);
            // The label notification fires only on a real change, but the three commands below are
            // always rechecked, since the cargo id they also read may have changed.
            if (_hasRigging != hasRigging)
            {
                _hasRigging = hasRigging;
                OnPropertyChanged(nameof(RiggingActionText));
            }

            ((RelayCommand)DeleteRiggingCommand).UpdateCanExecute();
            ((RelayCommand)SetCargoAngleCommand).UpdateCanExecute();
            ((RelayCommand)ApplyCargoHeightCommand).UpdateCanExecute();
        }

        private void RefreshCraneAvailability()
        {
            // Cleared before loading, so if LoadCranes throws, no crane is available and applying
            // stays disabled.
            _availableCraneIds.Clear();
            try
            {
                var cranes = _craneInfoService.LoadCranes(_documentContext.Doc);
                foreach (var crane in cranes)
                {
                    _availableCraneIds.Add(crane.Id);
                }
            }
            catch
            {
                // ignored
            }

            ((RelayCommand)ApplyRiggingCommand).UpdateCanExecute();
        }

        /// <summary>
        /// A null option or one with no ids counts as unavailable.
        /// </summary>
        private bool IsSelectionAvailable(CraneSelectionOption selection)
        {
            if (selection == null || selection.CraneIds.Count == 0)
            {
                return false;
            }

            // For example, "Crane 1 + 2" with only crane 1 loaded returns false.
            return selection.CraneIds.All(_availableCraneIds.Contains);
        }

        /// <summary>
        /// Any exception from picking or validation is turned into status text instead of
        /// propagating.
        /// </summary>
        private void PickCargo()
        {
            try
            {
                var result = _selectionService.GetBlocksWithAnyUserTextKey(
                    _documentContext.Doc,
                    BlockSelectionUtils.CargoKeys,
                    Core.Constants.SearchScope.InstanceOnly,
                    out var picked,
                    prompt: "Please select a cargo for rigging");

                // A cancelled or empty pick returns without changing the current cargo or the
                // status.
                if (result != global::Rhino.Commands.Result.Success || picked.Count == 0)
                {
                    return;
                }

                // Only the first picked object is used, even if more were selected.
                var objRef = picked[0];
                if (!_cargoService.IsValidCargo(
                        _documentContext.Doc,
                        objRef.ObjectId,
                        out _,
                        out var cargo))
                {
                    // The previous cargo selection is kept when the new pick is rejected.
                    StatusText = "Selected object is not a valid Standard cargo.";
                    return;
                }

                // The stored id comes from the validated cargo, not from the picked object's id.
                _selectedCargoId = cargo.Id;
                SelectedCargoLabel = $"{cargo.Items}, Weight: {cargo.Weight} (t)";
                ((RelayCommand)ApplyRiggingCommand).UpdateCanExecute();
                ((RelayCommand)EditLiftingPointsCommand).UpdateCanExecute();
                // Runs after the id is stored so that the rigging state is read for the new cargo.
                RefreshHasRigging();
            }
            catch (Exception ex)
            {
                StatusText = "Failed to pick cargo: " + ex.Message;
            }
        }

        private void OpenLiftingPointEditor()
        {
            // The command can be executed directly without its CanExecute check, so the cargo id
            // and document are checked again here.
            if (_selectedCargoId == Guid.Empty || _documentContext.Doc == null)
            {
                return;
            }

            // The cargo is looked up again by id because the object may have been deleted since it
            // was picked.
            if (!_cargoService.IsValidCargo(
                    _documentContext.Doc,
                    _selectedCargoId,
                    out _,
                    out var cargo)
                || cargo == null)
            {
                StatusText = "Selected cargo is no longer available.";
                return;
            }

            _dialogService.ShowLiftingPointEditor(
                _documentContext.Doc,
                cargo);
        }

        /// <summary>
        /// Opens the lifting-point selector for one spreader, passing the wire length above it. A
        /// null spreader or missing document returns without a status message.
        /// </summary>
        private void OpenSpreaderLiftingPoints(
            SpreaderOptionItem spreader,
            string topWireLengthText)
        {
            var doc = _documentContext.Doc;
            if (spreader == null || doc == null)
            {
                return;
            }

            _cargoService.IsValidCargo(
                doc,
                _selectedCargoId,
                out _,
                out var cargo);

            // If the text does not parse, the length passed on is zero, as with the lengths in
            // ApplyRigging.
            _ = topWireLengthText.TryParseDoubleInvariant(out var topWireLengthMm);

            _dialogService.ShowSpreaderLiftingPointSelector(
                doc,
                cargo,
                spreader,
                topWireLengthMm);
        }

        /// <summary>
        /// Validates the inputs in order and stops at the first failure with a status message,
        /// without calling the builder. The crane option is checked again here because the cranes
        /// may have changed since the CanExecute check.
        /// </summary>
        private void ApplyRigging()
        {
            var selection = SelectedCraneSelection;
            if (!IsSelectionAvailable(selection))
            {
                StatusText = "Selected crane(s) not available.";
                return;
            }

            if (!SlingLengthToCargoMm.TryParseDoubleInvariant(out var cargoLength)
                || cargoLength <= 0)
            {
                StatusText = "Invalid sling length to cargo.";
                return;
            }

            // If the text does not parse, the out value is zero, so with any rigging type other
            // than SlingsOnly an unparsable length fails the "<= 0" check in the same way as zero.
            _ = SlingLengthSpreaderToHookMm.TryParseDoubleInvariant(out var spreaderLength);
            if (SelectedRiggingType != RiggingType.SlingsOnly
                && spreaderLength <= 0)
            {
                StatusText = "Invalid sling length spreader to hook.";
                return;
            }

            _ = SlingLengthTopToLowerMm.TryParseDoubleInvariant(out var thirdLength);
            // The top-to-lower length is required only for ThreeSpreaders rigging; for other types it
            // passes through as parsed, or as zero if it does not parse.
            if (SelectedRiggingType == RiggingType.ThreeSpreaders
                && thirdLength <= 0)
            {
                StatusText = "Invalid sling length top to lower.";
                return;
            }

            // The tolerance is always parsed and passed on; when its field is disabled, its value
            // is not checked and may be zero or negative.
            var toleranceLength = 0d;
            var hasTolerance = SlingLengthToleranceMm.TryParseDoubleInvariant(out toleranceLength);
            if (IsSlingLengthToleranceEnabled
                && (!hasTolerance || toleranceLength < 0))
            {
                StatusText = "Invalid sling length tolerance.";
                return;
            }

            // The weight is never checked; unparsable text sends zero as the slings weight.
            _ = SlingsWeightTons.TryParseDoubleInvariant(out var slingWeightTons);


            // The spreaders go in as selected, so a spreader the type does not need arrives as
            // null after UpdateSpreaderAvailability.
            var input = new RiggingInput
            {
                RiggingType = SelectedRiggingType,
                TopSpreader = SelectedTopSpreader,
                CraneSpreader = SelectedCraneSpreader,
                SlingLengthToCargoMm = cargoLength,
                SlingLengthTopToLowerMm = thirdLength,
                SlingLengthSpreaderToHookMm = spreaderLength,
                    SlingLengthToleranceMm = toleranceLength,
                    SlingsWeightTons = slingWeightTons,
                    EnableSlingsCorrection = SlingsCorrection,
                    EnableBellySlings = BellySlings,
            };
            
            // The message returned by the builder becomes the status; a thrown exception becomes
            // "Failed to apply rigging: " followed by its message.
            RunWithStatus("Failed to apply rigging", () =>
            {
                var (success, message) =
                    _craneRiggingBuilderService
                        .CreateRigging(
                            _documentContext.Doc,
                            _selectedCargoId,
                            selection.CraneIds,
                            input);
                // Runs whether or not creation succeeded, so the action label and the delete and
                // height commands follow the document's state.
                RefreshHasRigging();
                if (success)
                {
                    RaiseRiggingChanged();
                }

                return message;
            });
        }

        private void DeleteRigging()
        {
            // ClearRigging is given only the document, not the selected cargo id.
            RunWithStatus("Failed to delete rigging", () =>
            {
                var (success, message) = _craneRiggingBuilderService.ClearRigging(
                    _documentContext.Doc);
                RefreshHasRigging();
                if (success)
                {
                    RaiseRiggingChanged();
                }

                return message;
            });
        }

        private void SetCargoAndRiggingAngle()
        {
            // The angle is parsed again because the command can run without its CanExecute check.
            if (!CargoAngleDeg.TryParseDoubleInvariant(out var targetAngleDeg))
            {
                StatusText = "Invalid rigging angle.";
                return;
            }

            RunWithStatus("Failed to set rigging angle", () =>
            {
                var (success, message) = _craneRiggingUpdateService.ApplyCargoAndRigAngle(
                    _documentContext.Doc,
                    _selectedCargoId,
                    targetAngleDeg);
                if (success)
                {
                    RaiseRiggingChanged();
                }

                return message;
            });
        }

        /// <summary>
        /// Unlike the angle, an unparsable height returns without a status message. The success
        /// flag is ignored, so RiggingChanged is not raised.
        /// </summary>
        private void ApplyCargoHeight()
        {
            if (!CargoHeightAboveHatchMm.TryParseDoubleInvariant(out var heightAboveHatchMm))
            {
                return;
            }

            RunWithStatus("Failed to apply cargo height", () =>
            {
                var (_, message) = _craneRiggingUpdateService.ApplyCargoAndRigHeight(
                    _documentContext.Doc,
                    _selectedCargoId,
                    heightAboveHatchMm);
                return message;
            });
        }

        /// <summary>
        /// Reloads crane availability before notifying listeners, so the apply check is current
        /// when they react.
        /// </summary>
        private void RaiseRiggingChanged()
        {
            RefreshCraneAvailability();
            RiggingChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Turns any exception thrown by the action into "prefix: message" in StatusText; on
        /// success the action's returned text is shown.
        /// </summary>
        private void RunWithStatus(string errorPrefix, Func<string> action)
        {
            try
            {
                StatusText = action();
            }
            catch (Exception ex)
            {
                StatusText = $"{errorPrefix}: {ex.Message}";
            }
        }
    }
}
