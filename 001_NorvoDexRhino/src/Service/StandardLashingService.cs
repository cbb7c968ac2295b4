/*
 * Runs standard-cargo lashing workflows that insert HEBs or stoppers, or create lashings, on a set
 * of cargo ids. Each public method packs its option choices into a string-keyed state dictionary
 * and hands off to Execute. Execute cleans the id list, checks the document and lashing layers,
 * and builds a workflow context. It then copies the state into that context and runs the workflow
 * the factory creates for the standard cargo type and the requested kind. The outcome comes back
 * as a result object carrying the step message and the context's target ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.LashingDto;
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Workflows.Lashing;
using Rhino;

namespace NorvoDex.Rhino.Service
{
    public sealed class StandardLashingService : IStandardLashingService
    {
        /// <summary>
        /// Failure messages for the three precondition checks in Execute.
        /// </summary>
        private const string MissingDocMessage = "No active Rhino document.";
        private const string MissingLayerMessage = "Lashing layers are missing on document.";
        private const string MissingSelectionMessage = "Please select at least one standard cargo first.";
        private readonly ICargoService _cargoService;

        /// <summary>
        /// Initializes a new instance with the required cargo service.
        /// </summary>
        public StandardLashingService(ICargoService cargoService)
        {
            _cargoService = cargoService ?? throw new ArgumentNullException(nameof(cargoService));
        }

        /// <inheritdoc />
        public LashingWorkflowExecutionResult UpsertHebs(
            RhinoDoc doc,
            IEnumerable<Guid> targetCargoIds,
            HebOptionItem selectedHebOption,
            StandardCargoHebDirection selectedHebDirection,
            int selectedHebQuantityPerSide)
        {
            // ApplyState copies these string keys unchanged into the context state before the
            // InsertHeb workflow runs.
            return Execute(doc, targetCargoIds, CargoLashingWorkflowKind.InsertHeb, new Dictionary<string, object>
            {
                ["SelectedHebOption"] = selectedHebOption,
                ["SelectedHebDirection"] = selectedHebDirection,
                ["SelectedHebQuantityPerSide"] = selectedHebQuantityPerSide
            });
        }

        /// <inheritdoc />
        public LashingWorkflowExecutionResult UpsertStoppers(
            RhinoDoc doc,
            IEnumerable<Guid> targetCargoIds,
            StopperOptionItem selectedStopperOption,
            StandardCargoStopperDirection selectedStopperDirection,
            int selectedStopperQuantityPerSide)
        {
            // The stopper options travel the same way, under their own keys, to the InsertStopper
            // workflow.
            return Execute(doc, targetCargoIds, CargoLashingWorkflowKind.InsertStopper, new Dictionary<string, object>
            {
                ["SelectedStopperOption"] = selectedStopperOption,
                ["SelectedStopperDirection"] = selectedStopperDirection,
                ["SelectedStopperQuantityPerSide"] = selectedStopperQuantityPerSide
            });
        }

        /// <inheritdoc />
        public LashingWorkflowExecutionResult UpsertLashings(
            RhinoDoc doc,
            IEnumerable<Guid> targetCargoIds,
            StandardCargoLashingPattern selectedLashingPattern,
            StandardCargoLashingDirection selectedLashingDirection,
            int selectedLashingNumber)
        {
            // Pattern, direction and number reach the CreateLashing workflow only through these
            // state keys.
            return Execute(doc, targetCargoIds, CargoLashingWorkflowKind.CreateLashing, new Dictionary<string, object>
            {
                ["SelectedLashingPattern"] = selectedLashingPattern,
                ["SelectedLashingDirection"] = selectedLashingDirection,
                ["SelectedLashingNumber"] = selectedLashingNumber
            });
        }

        private LashingWorkflowExecutionResult Execute(
            RhinoDoc doc,
            IEnumerable<Guid> targetCargoIds,
            CargoLashingWorkflowKind workflowKind,
            IReadOnlyDictionary<string, object> state)
        {
            // Empty GUIDs and duplicates are dropped, and a null sequence becomes an empty list;
            // for example {A, Empty, A, B} becomes {A, B}. The list is built before any check, so
            // every failure result can still report it.
            var targetIds = targetCargoIds?
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList() ?? new List<Guid>();

            // The checks run in a fixed order: missing document, then empty selection, then
            // missing lashing layers. The first one that fails decides the message.
            if (doc == null)
            {
                return LashingWorkflowExecutionResult.Fail(MissingDocMessage, targetIds);
            }

            if (targetIds.Count == 0)
            {
                return LashingWorkflowExecutionResult.Fail(MissingSelectionMessage, targetIds);
            }

            var lashingLayerContext = _cargoService.GetLashingLayerContext(doc);
            if (lashingLayerContext == null)
            {
                return LashingWorkflowExecutionResult.Fail(MissingLayerMessage, targetIds);
            }

            var context = new CargoLashingWorkflowContext(
                doc,
                lashingLayerContext,
                CargoType.Standard,
                _cargoService,
                targetIds);

            // The state is copied into the context before the run, because the runner receives
            // only the workflow and this context.
            ApplyState(context, state);

            var step = CargoLashingWorkflowRunner.Run(
                CargoLashingWorkflowFactory.Create(CargoType.Standard, workflowKind),
                context);

            if (step.Success)
            {
                // Views are redrawn only after a successful step.
                doc.Views.Redraw();
            }

            // The result reports context.TargetCargoIds after the run, not the targetIds list
            // built above.
            return step.Success
                ? LashingWorkflowExecutionResult.Ok(step.Message, context.TargetCargoIds)
                : LashingWorkflowExecutionResult.Fail(step.Message, context.TargetCargoIds);
        }

        private static void ApplyState(CargoLashingWorkflowContext context, IReadOnlyDictionary<string, object> state)
        {
            // Each dictionary entry becomes one SetState call on the context.
            foreach (var item in state)
            {
                context.SetState(item.Key, item.Value);
            }
        }
    }
}
