/*
 * Turns tower-section lashing requests for lashing points, HEBs, stoppers and chains into runs of
 * a shared cargo lashing workflow. Each public method packs the user's choices into a string-keyed
 * state dictionary and passes it to Execute. Execute cleans the target IDs, then checks the
 * document, the selection and the lashing layers in that order. It builds a workflow context,
 * copies the state into it and runs the workflow the factory picks for the cargo type and kind.
 * Views are redrawn only after a successful run, and every path returns a result that carries a
 * target ID list.
 */
using NorvoDex.Core.Dto.LashingDto;
using NorvoDex.Core.Dto.LayerDto;
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Core.Constants;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Workflows.Lashing;
using Rhino;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvoDex.Rhino.Service
{
    public sealed class TowerLashingService : ITowerLashingService
    {
        /// <summary>
        /// These messages are returned inside failure results rather than thrown, so callers always
        /// receive a result object.
        /// </summary>
        private const string MissingDocMessage = "No active Rhino document.";
        private const string MissingSelectionMessage = "Please select at least one tower section first.";
        private const string MissingLayerMessage = "Lashing layers are missing on document.";

        /// <summary>
        /// Used twice by Execute: to look up the lashing layer context, and as a dependency handed
        /// to each workflow context.
        /// </summary>
        private readonly ICargoService _cargoService;

        public TowerLashingService(ICargoService cargoService)
        {
            // Rejecting null here lets Execute call the service without checking it again.
            _cargoService = cargoService ?? throw new ArgumentNullException(nameof(cargoService));
        }

        public LashingWorkflowExecutionResult UpsertLashingPoints(
            RhinoDoc doc,
            IEnumerable<Guid> targetCargoIds,
            int selectedLashingNumber)
        {
            // Each dictionary key becomes a state name in the workflow context through ApplyState.
            return Execute(
                doc,
                CargoType.TowerSection,
                CargoLashingWorkflowKind.CreateLashingPoints,
                targetCargoIds,
                new Dictionary<string, object>
                {
                    ["SelectedLashingNumber"] = selectedLashingNumber
                });
        }

        public LashingWorkflowExecutionResult UpsertHebs(
            RhinoDoc doc,
            IEnumerable<Guid> targetCargoIds,
            HebOptionItem selectedHebOption,
            int selectedHebQuantityPerSide)
        {
            return Execute(
                doc,
                CargoType.TowerSection,
                CargoLashingWorkflowKind.InsertHeb,
                targetCargoIds,
                new Dictionary<string, object>
                {
                    ["SelectedHebOption"] = selectedHebOption,
                    ["SelectedHebQuantityPerSide"] = selectedHebQuantityPerSide
                });
        }

        public LashingWorkflowExecutionResult UpsertStoppers(
            RhinoDoc doc,
            IEnumerable<Guid> targetCargoIds,
            StopperOptionItem selectedStopperOption,
            int selectedStopperQuantityPerSide)
        {
            return Execute(
                doc,
                CargoType.TowerSection,
                CargoLashingWorkflowKind.InsertStopper,
                targetCargoIds,
                new Dictionary<string, object>
                {
                    ["SelectedStopperOption"] = selectedStopperOption,
                    ["SelectedStopperQuantityPerSide"] = selectedStopperQuantityPerSide
                });
        }

        public LashingWorkflowExecutionResult UpsertChains(
            RhinoDoc doc,
            IEnumerable<Guid> targetCargoIds,
            int selectedSlidingChainQuantity,
            int selectedTippingChainQuantity)
        {
            return Execute(
                doc,
                CargoType.TowerSection,
                CargoLashingWorkflowKind.InsertChains,
                targetCargoIds,
                new Dictionary<string, object>
                {
                    ["SelectedChainQuantityX"] = selectedSlidingChainQuantity,
                    ["SelectedChainQuantityI"] = selectedTippingChainQuantity
                });
        }

        private LashingWorkflowExecutionResult Execute(
            RhinoDoc doc,
            CargoType cargoType,
            CargoLashingWorkflowKind workflowKind,
            IEnumerable<Guid> targetCargoIds,
            IReadOnlyDictionary<string, object> state = null)
        {
            // A null input becomes an empty list, Guid.Empty entries are dropped and duplicates
            // removed, so {A, Empty, A, B} becomes {A, B}. This runs before the other checks so
            // that failure results also carry the cleaned list.
            var distinctTargetIds = targetCargoIds?
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList()
                ?? new List<Guid>();

            if (doc is null)
            {
                return LashingWorkflowExecutionResult.Fail(MissingDocMessage, distinctTargetIds);
            }

            // Reached when the input was null or held only Guid.Empty values.
            if (distinctTargetIds.Count == 0)
            {
                return LashingWorkflowExecutionResult.Fail(MissingSelectionMessage, distinctTargetIds);
            }

            // Looked up only after the cheaper document and selection checks have passed.
            LashingContext layerContext = _cargoService.GetLashingLayerContext(doc);
            if (layerContext is null)
            {
                return LashingWorkflowExecutionResult.Fail(MissingLayerMessage, distinctTargetIds);
            }

            var context = new CargoLashingWorkflowContext(
                doc,
                layerContext,
                cargoType,
                _cargoService,
                distinctTargetIds);

            // State must be copied into the context before the workflow runs, so its steps can
            // read the user's choices.
            ApplyState(context, state);

            var workflow = CargoLashingWorkflowFactory.Create(cargoType, workflowKind);
            CargoLashingStepResult result = CargoLashingWorkflowRunner.Run(workflow, context);

            if (result.Success)
            {
                // Failed runs skip the redraw.
                doc.Views.Redraw();
            }

            // Both outcomes report the context's target list rather than the local copy.
            return result.Success
                ? LashingWorkflowExecutionResult.Ok(result.Message, context.TargetCargoIds)
                : LashingWorkflowExecutionResult.Fail(result.Message, context.TargetCargoIds);
        }

        private static void ApplyState(
            CargoLashingWorkflowContext context,
            IReadOnlyDictionary<string, object> state)
        {
            // A null state is valid and simply adds no values to the context.
            if (state is null)
            {
                return;
            }

            foreach (var kv in state)
            {
                // Each key is set once, since a dictionary cannot hold duplicate keys.
                context.SetState(kv.Key, kv.Value);
            }
        }
    }
}
