/*
 * Backs a tower-section lashing dialog. The user picks counts and profiles, and four apply
 * commands pass the current selection of tower IDs to ITowerLashingService to create lashing
 * points, HEBs, stoppers or chains. Every input setter re-evaluates the commands' can-execute
 * state, and each Apply method checks the same rules again before calling the service. A
 * successful workflow replaces the selection with the result's target IDs and refreshes the
 * summary; a failure only changes the status text. A quantity of 0 for HEBs or stoppers asks the
 * service to clear those objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using NorvoDex.Core.Config;
using NorvoDex.Core.Dto.LashingDto;
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Rhino.Service.Abstraction;
using Eto.Forms;
using NorvoDex.Core.Models;
using Rhino;

namespace NorvoDex.Plugin.UI.ViewModels
{
    public sealed class TowerSectionLashingDesignViewModel : ModelBase
    {
        private const string EmptySelectionMessage = "No tower section selected.";
        /// <summary>
        /// Fixed choices offered to the view. HEB quantities skip 1, stopper quantities skip 1 and
        /// 2, and chain quantities are even numbers from 0 to 8.
        /// </summary>
        private static readonly IReadOnlyList<int> SupportedLashingNumbers = new[] { 0, 2, 4 };
        private static readonly IReadOnlyList<int> SupportedHebQuantities = new[] { 0, 2, 3, 4, 5, 6, 7, 8, 9 };
        private static readonly IReadOnlyList<int> SupportedStopperQuantities = new[] { 0, 3, 4, 5, 6, 7, 8, 9 };
        private static readonly IReadOnlyList<int> SupportedChainQuantities = new[] { 0, 2, 4, 6, 8 };
        private readonly RhinoDoc _doc;
        private readonly ITowerLashingService _towerLashingService;
        private readonly List<Guid> _selectedTowerIds;

        public TowerSectionLashingDesignViewModel(
            RhinoDoc doc,
            IEnumerable<Guid>? selectedTowerIds,
            ITowerLashingService towerLashingService)
        {
            _doc = doc;
            _towerLashingService = towerLashingService ?? throw new ArgumentNullException(nameof(towerLashingService));
            // Null input gives an empty selection. Guid.Empty entries and duplicates are dropped,
            // so [a, a, Empty] becomes [a].
            _selectedTowerIds = selectedTowerIds?
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList() ?? new List<Guid>();

            ApplyLashingCommand = new RelayCommand(
                ApplyCreateLashingPoints,
                CanApplyLashing);

            ApplyHebCommand = new RelayCommand(
                ApplyInsertHeb,
                CanApplyHeb);

            ApplyStopperCommand = new RelayCommand(
                ApplyInsertStopper,
                CanApplyStopper);

            ApplyChainCommand = new RelayCommand(
                ApplyInsertChains,
                CanApplyChain);

            // Closes only when the command parameter is a WPF window; any other parameter is
            // ignored.
            CloseCommand = new RelayCommand<object>(parameter =>
            {
                if (parameter is System.Windows.Window window)
                    window.Close();
            });

            HebOptions = HebOptionsConfigProvider.Get();
            // Starts on the None option if the config has one, otherwise on the first option. If
            // the option list is empty, the index throws.
            _selectedHebOption = HebOptions.FirstOrDefault(option => option.IsNone) ?? HebOptions[0];

            StopperOptions = StopperOptionsConfigProvider.Get();
            _selectedStopperOption = StopperOptions.FirstOrDefault(option => option.IsNone) ?? StopperOptions[0];

            // Status starts as the selection summary. Command state is updated last because the
            // can-execute checks read the fields set above.
            _selectionSummary = BuildSelectionSummary(_selectedTowerIds.Count);
            _statusText = _selectionSummary;
            UpdateCommandState();
        }

        public IReadOnlyList<int> LashingNumbers { get; } = SupportedLashingNumbers;
        public IReadOnlyList<int> HebQuantities { get; } = SupportedHebQuantities;
        public IReadOnlyList<int> StopperQuantities { get; } = SupportedStopperQuantities;
        public IReadOnlyList<int> ChainQuantities { get; } = SupportedChainQuantities;
        public IReadOnlyList<HebOptionItem> HebOptions { get; }
        public IReadOnlyList<StopperOptionItem> StopperOptions { get; }
        public ICommand ApplyLashingCommand { get; }
        public ICommand ApplyHebCommand { get; }
        public ICommand ApplyStopperCommand { get; }
        public ICommand ApplyChainCommand { get; }
        public ICommand CloseCommand { get; }

        private int _selectedLashingNumber = SupportedLashingNumbers[0];
        public int SelectedLashingNumber
        {
            get => _selectedLashingNumber;
            set
            {
                // When SetProperty reports no change, the command refresh is skipped.
                if (!SetProperty(ref _selectedLashingNumber, value))
                    return;
                UpdateCommandState();
            }
        }

        private HebOptionItem _selectedHebOption;
        public HebOptionItem SelectedHebOption
        {
            get => _selectedHebOption;
            set
            {
                if (!SetProperty(ref _selectedHebOption, value))
                    return;

                // Picking None drops any nonzero quantity back to 0, and that setter also
                // refreshes the commands. IsHebInputEnabled is raised by hand because it is
                // computed and has no setter.
                if ((_selectedHebOption?.IsNone ?? false) && SelectedHebQuantity > 0)
                    SelectedHebQuantity = 0;

                OnPropertyChanged(nameof(IsHebInputEnabled));
                UpdateCommandState();
            }
        }

        private int _selectedHebQuantity;
        public int SelectedHebQuantity
        {
            get => _selectedHebQuantity;
            set
            {
                if (!SetProperty(ref _selectedHebQuantity, value))
                    return;
                UpdateCommandState();
            }
        }

        public bool IsHebInputEnabled
        {
            get
            {
                var option = SelectedHebOption;
                // False for a null option as well as for the None option.
                return option is { IsNone: false };
            }
        }

        private StopperOptionItem _selectedStopperOption;
        public StopperOptionItem SelectedStopperOption
        {
            get => _selectedStopperOption;
            set
            {
                if (!SetProperty(ref _selectedStopperOption, value))
                    return;

                // Same rule as for HEB: choosing None resets the stopper quantity to 0.
                if ((_selectedStopperOption?.IsNone ?? false) && SelectedStopperQuantity > 0)
                    SelectedStopperQuantity = 0;

                OnPropertyChanged(nameof(IsStopperInputEnabled));
                UpdateCommandState();
            }
        }

        private int _selectedStopperQuantity;
        public int SelectedStopperQuantity
        {
            get => _selectedStopperQuantity;
            set
            {
                if (!SetProperty(ref _selectedStopperQuantity, value))
                    return;

                UpdateCommandState();
            }
        }

        public bool IsStopperInputEnabled
        {
            get
            {
                var option = SelectedStopperOption;
                return option is { IsNone: false };
            }
        }

        private int _selectedSlidingChainQuantity;
        public int SelectedSlidingChainQuantity
        {
            get => _selectedSlidingChainQuantity;
            set
            {
                if (!SetProperty(ref _selectedSlidingChainQuantity, value))
                    return;
                UpdateCommandState();
            }
        }

        private int _selectedTippingChainQuantity;
        public int SelectedTippingChainQuantity
        {
            get => _selectedTippingChainQuantity;
            set
            {
                if (!SetProperty(ref _selectedTippingChainQuantity, value))
                    return;
                UpdateCommandState();
            }
        }

        private string _selectionSummary = EmptySelectionMessage;
        public string SelectionSummary
        {
            get => _selectionSummary;
            private set => SetProperty(ref _selectionSummary, value);
        }

        private string _statusText = EmptySelectionMessage;
        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        private void ApplyCreateLashingPoints()
        {
            // The lashing number goes to the service as chosen. The only gate is the document and
            // a non-empty selection.
            var workflowResult = _towerLashingService.UpsertLashingPoints(_doc, _selectedTowerIds, SelectedLashingNumber);
            ExecuteWorkflow(workflowResult, "Create lashing points failed");
        }

        private void ApplyInsertHeb()
        {
            // Quantity 0 is the clear path: the service gets 0 and the current option, even if
            // that option is None.
            if (SelectedHebQuantity == 0)
            {
                var clearResult = _towerLashingService.UpsertHebs(_doc, _selectedTowerIds, SelectedHebOption, 0);
                ExecuteWorkflow(clearResult, "Insert HEB failed");
                return;
            }

            var option = SelectedHebOption;
            // Outside the clear path, only a real profile with a positive quantity reaches the
            // service.
            if (option is null || option.IsNone || SelectedHebQuantity <= 0)
            {
                StatusText = "Select a HEB profile and quantity 2-9. Use 0 to clear HEB objects.";
                return;
            }

            var workflowResult = _towerLashingService.UpsertHebs(_doc, _selectedTowerIds, option, SelectedHebQuantity);
            ExecuteWorkflow(workflowResult, "Insert HEB failed");
        }

        private void ApplyInsertStopper()
        {
            // As with HEB, 0 sends a clear request with whatever stopper option is selected.
            if (SelectedStopperQuantity == 0)
            {
                var clearResult = _towerLashingService.UpsertStoppers(_doc, _selectedTowerIds, SelectedStopperOption, 0);
                ExecuteWorkflow(clearResult, "Insert stopper failed");
                return;
            }

            var option = SelectedStopperOption;
            // Stoppers need a real profile and a quantity from 3 to 9. For example, a quantity of
            // 2 stops here with the status hint and no service call.
            if (option is null || option.IsNone || SelectedStopperQuantity < 3 || SelectedStopperQuantity > 9)
            {
                StatusText = "Select a stopper profile and quantity 3-9. Use 0 to clear stopper objects.";
                return;
            }

            var workflowResult = _towerLashingService.UpsertStoppers(_doc, _selectedTowerIds, option, SelectedStopperQuantity);
            ExecuteWorkflow(workflowResult, "Insert stopper failed");
        }

        private void ApplyInsertChains()
        {
            // Both counts must be in the supported list, so sliding 4 with tipping 3 is rejected,
            // while both at 0 passes.
            if (!SupportedChainQuantities.Contains(SelectedSlidingChainQuantity) ||
                !SupportedChainQuantities.Contains(SelectedTippingChainQuantity))
            {
                StatusText = "Select sliding/tipping chain quantities from 0,2,4,6,8.";
                return;
            }

            var workflowResult = _towerLashingService.UpsertChains(
                _doc,
                _selectedTowerIds,
                SelectedSlidingChainQuantity,
                SelectedTippingChainQuantity);

            ExecuteWorkflow(workflowResult, "Insert chains failed");
        }

        private void ExecuteWorkflow(LashingWorkflowExecutionResult workflowResult, string failurePrefix)
        {
            // On success the service message is shown as is. On failure it is prefixed with the
            // action name, and the selection is left untouched.
            StatusText = workflowResult.Success
                ? workflowResult.Message
                : $"{failurePrefix}: {workflowResult.Message}";

            if (!workflowResult.Success)
                return;

            // The selection is replaced with the IDs the workflow reports, without the
            // constructor's empty and duplicate filtering. An empty result disables all four apply
            // commands.
            _selectedTowerIds.Clear();
            _selectedTowerIds.AddRange(workflowResult.TargetCargoIds);
            SelectionSummary = BuildSelectionSummary(_selectedTowerIds.Count);
            UpdateCommandState();
        }

        /// <summary>
        /// Shared gate for every apply command: a document and at least one selected tower.
        /// </summary>
        private bool CanApplyLashing() => _doc != null && _selectedTowerIds.Count > 0;

        private bool CanApplyHeb()
        {
            if (!CanApplyLashing())
                return false;

            // Once the gate passes, quantity 0 is always allowed, because it means clear.
            if (SelectedHebQuantity == 0)
                return true;

            var option = SelectedHebOption;
            return option is { IsNone: false } && SelectedHebQuantity > 0;
        }

        private bool CanApplyStopper()
        {
            if (!CanApplyLashing())
                return false;

            if (SelectedStopperQuantity == 0)
                return true;

            var option = SelectedStopperOption;
            // Mirrors the stopper check in ApplyInsertStopper, so the button state and the method
            // agree.
            return option is { IsNone: false } && SelectedStopperQuantity >= 3 && SelectedStopperQuantity <= 9;
        }

        private bool CanApplyChain()
        {
            return CanApplyLashing() &&
                   SupportedChainQuantities.Contains(SelectedSlidingChainQuantity) &&
                   SupportedChainQuantities.Contains(SelectedTippingChainQuantity);
        }

        /// <summary>
        /// Raises can-execute changes for the four apply commands only; CloseCommand is left out.
        /// </summary>
        private void UpdateCommandState()
        {
            (ApplyLashingCommand as RelayCommand)?.UpdateCanExecute();
            (ApplyHebCommand as RelayCommand)?.UpdateCanExecute();
            (ApplyStopperCommand as RelayCommand)?.UpdateCanExecute();
            (ApplyChainCommand as RelayCommand)?.UpdateCanExecute();
        }

        private static string BuildSelectionSummary(int count)
        {
            // A count of 3 gives "Selected 3 tower section(s)."; a count of 0 or less falls back
            // to the empty-selection message.
            return count <= 0
                ? EmptySelectionMessage
                : $"Selected {count} tower section(s).";
        }
    }
}
