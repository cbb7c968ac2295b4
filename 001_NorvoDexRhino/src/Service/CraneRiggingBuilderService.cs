/*
 * Checks a rigging request, finds the two rigging layers and the cargo type, then packs the
 * document, the selection, the input and the five injected services into one workflow context. A
 * workflow from CraneRiggingWorkflowFactory runs against that context through
 * CraneRiggingWorkflowRunner. CreateRigging and ClearRigging follow the same path: build the
 * context, create a workflow of the matching kind, run it, redraw views only on success, and
 * return the result's flag and message. Problems found before the workflow starts come back as a
 * false flag with a fixed message, not as an exception; only the constructor throws.
 */
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Dto.LayerDto;
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using NorvoDex.Rhino.Workflows.CraneRigging;
using Rhino;
using System;
using System.Collections.Generic;

namespace NorvoDex.Rhino.Service
{
    /// <summary>
    /// Holds no mutable state of its own, since every call builds a new context and workflow from
    /// its arguments and the injected services.
    /// </summary>
    public sealed class CraneRiggingBuilderService : ICraneRiggingBuilderService
    {
        /// <summary>
        /// Both public methods use this constant, so a null document gives the same message from
        /// either entry point.
        /// </summary>
        private const string MissingDocMessage = "No active Rhino document.";

        /// <summary>
        /// Apart from the cargo lookup in CreateRigging, these services are only passed on into the
        /// workflow context for the steps to use.
        /// </summary>
        private readonly ICargoService _cargoService;
        private readonly ICraneInfoService _craneInfoService;
        private readonly ICraneOperationService _craneOperationService;
        private readonly ICargoLiftingPointService _liftingPointService;
        private readonly ISpreaderLiftingPointService _spreaderLiftingPointService;

        public CraneRiggingBuilderService(
            ICargoService cargoService,
            ICraneInfoService craneInfoService,
            ICraneOperationService craneOperationService,
            ICargoLiftingPointService liftingPointService,
            ISpreaderLiftingPointService spreaderLiftingPointService)
        {
            // Rejecting null services here means every context built later carries non-null
            // services.
            _cargoService = cargoService ?? throw new ArgumentNullException(nameof(cargoService));
            _craneInfoService = craneInfoService ?? throw new ArgumentNullException(nameof(craneInfoService));
            _craneOperationService = craneOperationService ?? throw new ArgumentNullException(nameof(craneOperationService));
            _liftingPointService = liftingPointService ?? throw new ArgumentNullException(nameof(liftingPointService));
            _spreaderLiftingPointService = spreaderLiftingPointService ?? throw new ArgumentNullException(nameof(spreaderLiftingPointService));
        }

        /// <summary>
        /// Returns a success flag with a message instead of throwing, so callers can show the
        /// message directly; on success the message comes from the workflow result.
        /// </summary>
        public (bool success, string errorMessage) CreateRigging(RhinoDoc doc, Guid cargoId, IReadOnlyList<int> craneIds, RiggingInput input)
        {
            // The null-conditional accesses let this log line run before input is checked, so a
            // null input logs blank values instead of failing here.
            Logger.Info(
                $"CreateRigging started: " +
                $"CargoId={cargoId}, " +
                $"CraneIds=[{string.Join(",", craneIds)}], " +
                $"RiggingType={input?.RiggingType}, " +
                $"TopSpreaderData={input?.TopSpreader?.Key ?? "(none)"}, " +
                $"CraneSpreader={input?.CraneSpreader?.Key ?? "(none)"}, " +
                $"SlingLengthToCargoMm={input?.SlingLengthToCargoMm}, " +
                $"SlingLengthSpreaderToHookMm={input?.SlingLengthSpreaderToHookMm}, " +
                $"SlingsWeightTons={input?.SlingsWeightTons}");

            // Checks run in this order and the first failure wins; for example, an empty crane
            // list together with a null document reports "No crane selected.".
            if (craneIds.Count == 0) { return (false, "No crane selected."); }
            if (doc is null) { return (false, MissingDocMessage); }
            if (cargoId == Guid.Empty) { return (false, "No cargo selected."); }
            if (input is null) { return (false, "No rigging input provided."); }

            // Layers are resolved before the cargo lookup, so missing layers stop the call before
            // any workflow is created.
            RiggingContext? layerContext = GetRiggingLayerContext(doc);
            if (layerContext is null)
            {
                return (false, "Required rigging layers could not be created or found.");
            }

            // The pattern fails both when no object has this id and when the object found is not a
            // block instance.
            if (doc.Objects.Find(cargoId) is not global::Rhino.DocObjects.InstanceObject cargoObject)
            {
                return (false, "Selected cargo instance not found.");
            }

            // The cargo type is read once here and travels in the context, so workflow steps do
            // not look it up again.
            CargoType cargoType = _cargoService.GetCargo(doc, cargoObject).CargoType;

            // Composition Root — Builder Service instantiiert Orchestrator-spezifische Dinge
            var context = new CraneRiggingWorkflowContext(
                doc,
                cargoId,
                craneIds,
                cargoType,
                input,
                layerContext,
                _cargoService,
                _craneInfoService,
                _craneOperationService,
                _liftingPointService,
                _spreaderLiftingPointService);

            // The workflow is chosen from its kind, the number of cranes and the input; the same
            // context object is then given to the runner.
            var workflow = CraneRiggingWorkflowFactory.Create(
                CraneRiggingWorkflowKind.CreateRigging,
                craneIds.Count,
                input);

            CraneRiggingStepResult result = CraneRiggingWorkflowRunner.Run(workflow, context);

            // Views are redrawn only after a successful run; a failed run only logs a warning.
            if (result.Success)
            {
                Logger.Info("CreateRigging: Workflow completed successfully. Message: " + result.Message);
                doc.Views.Redraw();
            }
            else
            {
                Logger.Warn("CreateRigging: Workflow failed. Message: " + result.Message);
            }

            return (result.Success, result.Message);
        }

        /// <summary>
        /// Unlike CreateRigging, this takes no cargo or crane selection and needs only a document.
        /// </summary>
        public (bool success, string errorMessage) ClearRigging(RhinoDoc doc)
        {
            Logger.Info("ClearRigging started: clearing all rigging regardless of CargoId");

            if (doc is null) { return (false, MissingDocMessage); }

            // The context holds an empty cargo id, a one-element crane array containing 0,
            // Standard cargo, a default input and a layer context built with no layer set, so the
            // factory sees a crane count of 1.
            var context = new CraneRiggingWorkflowContext(
                doc,
                Guid.Empty,
                new int[1],
                CargoType.Standard,
                new RiggingInput(),
                new RiggingContextBuilder().Build(),
                _cargoService,
                _craneInfoService,
                _craneOperationService,
                _liftingPointService,
                _spreaderLiftingPointService);

            var workflow = CraneRiggingWorkflowFactory.Create(
                CraneRiggingWorkflowKind.ClearRigging,
                context.CraneIds.Count,
                context.Input);

            CraneRiggingStepResult result = CraneRiggingWorkflowRunner.Run(workflow, context);

            if (result.Success)
            {
                Logger.Info("ClearRigging: Workflow completed successfully. Message: " + result.Message);
                doc.Views.Redraw();
            }
            else
            {
                Logger.Warn("ClearRigging: Workflow failed. Message: " + result.Message);
            }

            return (result.Success, result.Message);
        }

        /// <summary>
        /// Returns null if either layer lookup returns null; otherwise it returns a context
        /// carrying both layer indexes.
        /// </summary>
        private static RiggingContext? GetRiggingLayerContext(RhinoDoc doc)
        {
            var riggingLayer = LayerUtils.FindLayerByFullPath(doc, "Temp::Rigging", true, false);
            var slingForceLayer = LayerUtils.FindLayerByFullPath(doc, "Temp::SlingForces", true, false);

            if (riggingLayer is null || slingForceLayer is null)
                return null;

            return new RiggingContextBuilder()
                .WithRiggingLayer(riggingLayer.Index)
                .WithSlingForceLayer(slingForceLayer.Index)
                .Build();
        }
    }
}
