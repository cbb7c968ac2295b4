/*
 * Collects lashing, HEB and stopper choices for a fixed set of selected cargo objects in a Rhino
 * document and hands each request to IStandardLashingService. The constructor cleans the incoming
 * ids, loads the HEB and stopper options from their config providers and preselects the option
 * marked IsNone. Every Selected* setter raises change notification and re-evaluates all three
 * Apply commands, so button state always follows the current inputs. Each Apply method calls the
 * service synchronously and passes its result to ExecuteWorkflow. On success, ExecuteWorkflow
 * replaces the working id list with the ids the service reports, and later applies target that
 * list.
 */
using System.Windows.Input;
using System.Windows;
using System.Windows.Media;
using Eto.Forms;
using Rhino;
using NorvoDex.Core.Models;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.LashingDto;
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Core.Config;
using NorvoDex.Rhino.Service.Abstraction;

namespace NorvoDex.Plugin.UI.ViewModels;

public sealed class StandardCargoLashingDesignViewModel : ModelBase
{
    /// <summary>
    /// Serves both as the initial StatusText and as the SelectionSummary whenever the count is
    /// zero.
    /// </summary>
    private const string EmptySelectionMessage = "No standard cargo selected.";
    /// <summary>
    /// Being static, each entry's WPF path markup is parsed into a Geometry only once, when the
    /// type is initialized, and every dialog instance shares the result.
    /// </summary>
    private static readonly IReadOnlyList<StandardCargoLashingPatternItem> SupportedPatternLashings =
    [
        new(
            StandardCargoLashingPattern.Pattern1,
            "Pattern 1",
            "Side diagonal with straight internal lashings.",
            "M 18,18 L 18,52 M 32,18 L 32,52 M 48,18 L 48,52 M 64,18 L 64,52"),
        new(
            StandardCargoLashingPattern.Pattern2,
            "Pattern 2",
            "Crossed triangular lashings.",
            "M 6,50 L 28,22 L 43,52 M 37,52 L 58,22 L 76,50"),
        new(
            StandardCargoLashingPattern.Pattern3,
            "Pattern 3",
            "Two separated side lashings.",
            "M 8,52 L 24,36 M 56,36 L 72,52")
    ];
    /// <summary>
    /// CanApplyLashing checks membership in this list, so only lashing counts from 0 to 10 can
    /// enable ApplyCommand.
    /// </summary>
    private static readonly IReadOnlyList<int> SupportedLashingNumbers = [0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10];
    /// <summary>
    /// A quantity of 0 is not "nothing to do": ApplyHeb treats it as a request to clear HEB
    /// objects, and 1 to 9 as an insert count.
    /// </summary>
    private static readonly IReadOnlyList<int> SupportedHebQuantities = [0, 1, 2, 3, 4, 5, 6, 7, 8, 9];
    private static readonly IReadOnlyList<int> SupportedStopperQuantities = [0, 1, 2, 3, 4, 5, 6, 7, 8, 9];
    private static readonly IReadOnlyList<StandardCargoLashingDirection> SupportedLashingDirections =
    [
        StandardCargoLashingDirection.PortsideStarboard,
        StandardCargoLashingDirection.AftFwd
    ];
    private static readonly IReadOnlyList<StandardCargoHebDirection> SupportedHebDirections =
    [
        StandardCargoHebDirection.Longitudinal,
        StandardCargoHebDirection.Transverse
    ];
    private static readonly IReadOnlyList<StandardCargoStopperDirection> SupportedStopperDirections =
    [
        StandardCargoStopperDirection.Longitudinal,
        StandardCargoStopperDirection.Transverse
    ];

    private readonly RhinoDoc _doc;
    private readonly IStandardLashingService _standardLashingService;
    /// <summary>
    /// Mutable on purpose: ExecuteWorkflow clears and refills it after each successful service
    /// call.
    /// </summary>
    private readonly List<Guid> _selectedCargoIds;
    /// <summary>
    /// Captured once in the constructor and never updated, unlike _selectedCargoIds.Count, which
    /// changes after each successful workflow.
    /// </summary>
    private readonly int _selectedCargoCount;

    private string _selectionSummary;
    private HebOptionItem _selectedHebOption;
    private int _selectedHebQuantity;
    private StandardCargoHebDirection _selectedHebDirection;
    private StopperOptionItem _selectedStopperOption;
    private int _selectedStopperQuantity;
    private StandardCargoStopperDirection _selectedStopperDirection;
    private StandardCargoLashingPatternItem _selectedPatternLashing;
    private int _selectedLashingNumber;
    private StandardCargoLashingDirection _selectedLashingDirection;
    private string _statusText;

    public StandardCargoLashingDesignViewModel(
        RhinoDoc doc,
        IEnumerable<Guid>? selectedCargoIds,
        IStandardLashingService standardLashingService)
    {
        _doc = doc;
        _standardLashingService = standardLashingService ?? throw new ArgumentNullException(nameof(standardLashingService));
        // A null argument gives an empty list; Guid.Empty ids and duplicates are dropped while
        // first-seen order is kept, so [A, Empty, A, B] becomes [A, B] and the count is 2.
        _selectedCargoIds = selectedCargoIds?
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList() ?? [];
        _selectedCargoCount = _selectedCargoIds.Count;
        HebOptions = HebOptionsConfigProvider.Get();
        // Falls back to the first configured option when none is marked IsNone, so the provider
        // must return at least one option.
        _selectedHebOption = HebOptions.FirstOrDefault(option => option.IsNone) ?? HebOptions[0];
        _selectedHebDirection = StandardCargoHebDirection.Longitudinal;
        StopperOptions = StopperOptionsConfigProvider.Get();
        _selectedStopperOption = StopperOptions.FirstOrDefault(option => option.IsNone) ?? StopperOptions[0];
        _selectedStopperDirection = StandardCargoStopperDirection.Longitudinal;
        _selectedLashingDirection = StandardCargoLashingDirection.PortsideStarboard;

        // Each command is paired with a CanApply predicate that UpdateCommandState re-queries
        // after input changes.
        ApplyHebCommand = new RelayCommand(ApplyHeb, CanApplyHeb);
        ApplyStopperCommand = new RelayCommand(ApplyStopper, CanApplyStopper);
        ApplyCommand = new RelayCommand(ApplyLashing, CanApplyLashing);
        // Only a WPF Window passed as the command parameter is closed; any other parameter,
        // including null, is ignored.
        CloseCommand = new RelayCommand<object>(parameter =>
        {
            if (parameter is System.Windows.Window window)
            {
                window.Close();
            }
        });

        // These backing fields are set directly, so the constructor raises no change
        // notifications. PatternLashingOptions is already assigned by its initializer, so index 0
        // is Pattern 1, and LashingNumbers[0] is 0.
        _selectedPatternLashing = PatternLashingOptions[0];
        _selectedLashingNumber = LashingNumbers[0];
        _selectionSummary = BuildSelectionSummary(_selectedCargoCount);
        _statusText = _selectedCargoCount == 0
            ? EmptySelectionMessage
            : "Select standard cargo lashing options.";
    }

    public IReadOnlyList<StandardCargoLashingPatternItem> PatternLashingOptions { get; } = SupportedPatternLashings;

    public IReadOnlyList<HebOptionItem> HebOptions { get; }

    public IReadOnlyList<StopperOptionItem> StopperOptions { get; }

    public IReadOnlyList<int> LashingNumbers { get; } = SupportedLashingNumbers;

    public IReadOnlyList<int> HebQuantities { get; } = SupportedHebQuantities;

    public IReadOnlyList<int> StopperQuantities { get; } = SupportedStopperQuantities;

    public IReadOnlyList<StandardCargoHebDirection> HebDirections { get; } = SupportedHebDirections;

    public IReadOnlyList<StandardCargoStopperDirection> StopperDirections { get; } = SupportedStopperDirections;

    public IReadOnlyList<StandardCargoLashingDirection> LashingDirections { get; } = SupportedLashingDirections;

    public ICommand ApplyHebCommand { get; }

    public ICommand ApplyStopperCommand { get; }

    public ICommand ApplyCommand { get; }

    public ICommand CloseCommand { get; }

    public string SelectionSummary
    {
        get => _selectionSummary;
        private set => SetProperty(ref _selectionSummary, value);
    }

    public HebOptionItem SelectedHebOption
    {
        get => _selectedHebOption;
        set
        {
            // SetProperty returns false when the value is unchanged, and returning early avoids
            // redundant notifications and command refreshes.
            if (!SetProperty(ref _selectedHebOption, value))
            {
                return;
            }

            // Choosing the none option with a quantity of, say, 3 resets the quantity to 0 through
            // its setter. That turns the next ApplyHeb into a clear request and keeps CanApplyHeb
            // true.
            if ((_selectedHebOption?.IsNone ?? false) && SelectedHebQuantity > 0)
            {
                SelectedHebQuantity = 0;
            }

            // IsHebInputEnabled is computed from this option and has no setter, so its change has
            // to be announced here.
            OnPropertyChanged(nameof(IsHebInputEnabled));
            UpdateCommandState();
        }
    }

    public int SelectedHebQuantity
    {
        get => _selectedHebQuantity;
        set
        {
            if (!SetProperty(ref _selectedHebQuantity, value))
            {
                return;
            }
            UpdateCommandState();
        }
    }

    /// <summary>
    /// False both for a null option and for the none option.
    /// </summary>
    public bool IsHebInputEnabled => SelectedHebOption is { IsNone: false };

    public StandardCargoHebDirection SelectedHebDirection
    {
        get => _selectedHebDirection;
        set
        {
            if (!SetProperty(ref _selectedHebDirection, value))
            {
                return;
            }
            UpdateCommandState();
        }
    }

    public StopperOptionItem SelectedStopperOption
    {
        get => _selectedStopperOption;
        set
        {
            if (!SetProperty(ref _selectedStopperOption, value))
            {
                return;
            }

            // Same rule as for HEB: a none stopper option forces the quantity back to 0, so
            // applying clears stoppers.
            if ((_selectedStopperOption?.IsNone ?? false) && SelectedStopperQuantity > 0)
            {
                SelectedStopperQuantity = 0;
            }

            OnPropertyChanged(nameof(IsStopperInputEnabled));
            UpdateCommandState();
        }
    }

    public int SelectedStopperQuantity
    {
        get => _selectedStopperQuantity;
        set
        {
            if (!SetProperty(ref _selectedStopperQuantity, value))
            {
                return;
            }
            UpdateCommandState();
        }
    }

    public bool IsStopperInputEnabled => SelectedStopperOption is { IsNone: false };

    public StandardCargoStopperDirection SelectedStopperDirection
    {
        get => _selectedStopperDirection;
        set
        {
            if (!SetProperty(ref _selectedStopperDirection, value))
            {
                return;
            }
            UpdateCommandState();
        }
    }

    public StandardCargoLashingPatternItem SelectedPatternLashing
    {
        get => _selectedPatternLashing;
        set
        {
            if (!SetProperty(ref _selectedPatternLashing, value))
            {
                return;
            }
            UpdateCommandState();
        }
    }

    public int SelectedLashingNumber
    {
        get => _selectedLashingNumber;
        set
        {
            if (!SetProperty(ref _selectedLashingNumber, value))
            {
                return;
            }
            UpdateCommandState();
        }
    }

    public StandardCargoLashingDirection SelectedLashingDirection
    {
        get => _selectedLashingDirection;
        set
        {
            if (!SetProperty(ref _selectedLashingDirection, value))
            {
                return;
            }
            UpdateCommandState();
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// The lashing number, including 0, goes to the service as chosen, with no separate clear
    /// branch here.
    /// </summary>
    private void ApplyLashing()
    {
        ExecuteWorkflow(
            _standardLashingService.UpsertLashings(
                _doc,
                _selectedCargoIds,
                SelectedPatternLashing.PatternKind,
                SelectedLashingDirection,
                SelectedLashingNumber),
            "Insert lashing failed");
    }

    private void ApplyHeb()
    {
        // Quantity 0 sends a clear request with whatever option is selected, the none option
        // included.
        if (SelectedHebQuantity == 0)
        {
            ExecuteWorkflow(
                _standardLashingService.UpsertHebs(_doc, _selectedCargoIds, SelectedHebOption, SelectedHebDirection, 0),
                "Insert HEB failed");
            return;
        }

        // For nonzero quantities this repeats CanApplyHeb's rule, so the service only gets a
        // positive count with a real profile. A negative quantity also lands here.
        if (SelectedHebOption is not { IsNone: false } || SelectedHebQuantity <= 0)
        {
            StatusText = "Select a HEB profile and quantity 1-9. Use 0 to clear HEB objects.";
            return;
        }

        ExecuteWorkflow(
            _standardLashingService.UpsertHebs(
                _doc,
                _selectedCargoIds,
                SelectedHebOption,
                SelectedHebDirection,
                SelectedHebQuantity),
            "Insert HEB failed");
    }

    /// <summary>
    /// Follows the same clear-then-validate sequence as ApplyHeb, using the stopper inputs and
    /// messages.
    /// </summary>
    private void ApplyStopper()
    {
        if (SelectedStopperQuantity == 0)
        {
            ExecuteWorkflow(
                _standardLashingService.UpsertStoppers(_doc, _selectedCargoIds, SelectedStopperOption, SelectedStopperDirection, 0),
                "Insert stopper failed");
            return;
        }

        if (SelectedStopperOption is not { IsNone: false } || SelectedStopperQuantity <= 0)
        {
            StatusText = "Select a stopper profile and quantity 1-9. Use 0 to clear stopper objects.";
            return;
        }

        ExecuteWorkflow(
            _standardLashingService.UpsertStoppers(
                _doc,
                _selectedCargoIds,
                SelectedStopperOption,
                SelectedStopperDirection,
                SelectedStopperQuantity),
            "Insert stopper failed");
    }

    /// <summary>
    /// The service call has already run by the time this method is entered, because it is evaluated
    /// as the argument. A failure result with message "x" and prefix "Insert HEB failed" shows
    /// "Insert HEB failed: x" and leaves the selection untouched.
    /// </summary>
    private void ExecuteWorkflow(
        LashingWorkflowExecutionResult workflowResult,
        string failurePrefix)
    {
        StatusText = workflowResult.Success
            ? workflowResult.Message
            : $"{failurePrefix}: {workflowResult.Message}";

        if (!workflowResult.Success)
        {
            return;
        }

        // After success the working set becomes the service's TargetCargoIds, so later applies act
        // on exactly the cargo the service reports. This can differ from what the dialog opened
        // with.
        _selectedCargoIds.Clear();
        _selectedCargoIds.AddRange(workflowResult.TargetCargoIds);
        SelectionSummary = BuildSelectionSummary(_selectedCargoIds.Count);
        // Needed because CanApplyLashing reads the live list count, which may just have changed to
        // zero or from zero.
        UpdateCommandState();
    }

    /// <summary>
    /// Uses the current list, so an empty TargetCargoIds from a successful run disables lashing.
    /// </summary>
    private bool CanApplyLashing()
    {
        return _selectedCargoIds.Count > 0
               && SelectedPatternLashing is not null
               && LashingNumbers.Contains(SelectedLashingNumber);
    }

    /// <summary>
    /// Uses the construction-time count. Quantity 0 passes with any option; quantity 4 passes only
    /// with a non-none profile.
    /// </summary>
    private bool CanApplyHeb()
    {
        return _selectedCargoCount > 0
               && (SelectedHebQuantity == 0 || SelectedHebOption is { IsNone: false } && SelectedHebQuantity > 0);
    }

    private bool CanApplyStopper()
    {
        return _selectedCargoCount > 0
               && (SelectedStopperQuantity == 0 || SelectedStopperOption is { IsNone: false } && SelectedStopperQuantity > 0);
    }

    /// <summary>
    /// All three commands are refreshed after any input change, even though each predicate reads
    /// only some inputs. A command that is not a RelayCommand is skipped.
    /// </summary>
    private void UpdateCommandState()
    {
        (ApplyHebCommand as RelayCommand)?.UpdateCanExecute();
        (ApplyStopperCommand as RelayCommand)?.UpdateCanExecute();
        (ApplyCommand as RelayCommand)?.UpdateCanExecute();
    }

    /// <summary>
    /// For example, a count of 3 gives "Selected 3 standard cargo item(s).".
    /// </summary>
    private static string BuildSelectionSummary(int count)
    {
        return count > 0
            ? $"Selected {count} standard cargo item(s)."
            : EmptySelectionMessage;
    }
}

/// <summary>
/// Pairs a pattern kind with its display name, description and icon. The icon is parsed by
/// Geometry.Parse in the constructor, so malformed path markup fails when the entry is built, which
/// for SupportedPatternLashings happens during the view model's static initialization.
/// </summary>
public sealed class StandardCargoLashingPatternItem
{
    public StandardCargoLashingPatternItem(
        StandardCargoLashingPattern patternKind,
        string name,
        string description,
        string iconPathData)
    {
        PatternKind = patternKind;
        Name = name;
        Description = description;
        IconGeometry = System.Windows.Media.Geometry.Parse(iconPathData);
    }

    public StandardCargoLashingPattern PatternKind { get; }

    public string Name { get; }

    public string Description { get; }

    public System.Windows.Media.Geometry IconGeometry { get; }
}
