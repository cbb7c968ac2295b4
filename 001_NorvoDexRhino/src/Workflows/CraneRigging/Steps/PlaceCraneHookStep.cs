/*
 * Places one hook block per selected crane at the hook reference points computed in cargo-local
 * space. Each block is turned by its yaw and mapped into world space with the cargo instance
 * transform. The block definition is resolved from configuration through BlockUtils, and its
 * bounding box supplies the heel used as the insertion point and the top used for the hoist line.
 * After every hook is placed, the world top points are stored as "HookTopPoints", keyed by crane
 * id. A hook whose index matches a sling force reaction is also tagged with that load.
 */
using NorvoDex.Core.Config;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Dto.CraneDto.SlingForceDto;
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NorvoDex.Rhino.Workflows.CraneRigging.Steps
{
    /// <summary>
    /// Places one oriented hook block for each selected crane.
    /// </summary>
    public sealed class PlaceCraneHookStep : ICraneRiggingWorkflowStep
    {
        public string Name => "PlaceCraneHook";

        public CraneRiggingStepResult Execute(CraneRiggingWorkflowContext context)
        {
            if (!context.TryGetState<RiggingGeometryResult>(
                    "RiggingGeometryResult",
                    out var riggingResult))
            {
                return CraneRiggingStepResult.Fail("Local rigging geometry not calculated.");
            }

            if (!context.TryGetState<Transform>(
                    "CargoTransform",
                    out var cargoInstanceTransform))
            {
                return CraneRiggingStepResult.Fail("Cargo instance transform not available.");
            }

            var hookConfig = CraneHookConfigProvider.Get();
            if (!BlockUtils.TryResolveLinkedBlockDefinition(
                    context.Doc,
                    hookConfig.Folder,
                    hookConfig.BlockName,
                    hookConfig.BlockFileName,
                    context.LayerContext.RiggingLayer,
                    out var hookDefinition,
                    out var definitionError))
            {
                return CraneRiggingStepResult.Fail(
                    definitionError ?? "Failed to resolve crane hook block definition.");
            }

            if (hookDefinition is null)
            {
                return CraneRiggingStepResult.Fail("Crane hook block definition is null.");
            }

            var hookBounds = BlockUtils.GetBoundingBoxBlockDefinition(hookDefinition, true);
            if (!hookBounds.IsValid)
            {
                return CraneRiggingStepResult.Fail(
                    "Invalid crane hook block bounding box.");
            }

            // Hooks and crane ids are paired by position, so their counts must match exactly.
            if (riggingResult.Hooks.Count != context.CraneIds.Count)
            {
                return CraneRiggingStepResult.Fail(
                    $"Rigging produced {riggingResult.Hooks.Count} hook(s) for {context.CraneIds.Count} crane(s).");
            }

            // The force result is optional; without it, hooks are placed without a HookLoadKn tag.
            _ = context.TryGetState<SlingForceCalculationResult>(
                "SlingTensionResult",
                out var forceResult);

            // Heel and top are the bottom and top centres of the block's bounding box. For
            // example, a box from (-1,-1,0) to (1,1,4) gives heel (0,0,0) and top (0,0,4).
            var blockHeelPoint = new Point3d(
                hookBounds.Center.X,
                hookBounds.Center.Y,
                hookBounds.Min.Z);
            var blockTopPoint = new Point3d(
                hookBounds.Center.X,
                hookBounds.Center.Y,
                hookBounds.Max.Z);
            var topPoints = new Dictionary<int, Point3d>();

            for (var hookIndex = 0; hookIndex < context.CraneIds.Count; hookIndex++)
            {
                var craneId = context.CraneIds[hookIndex];
                var hookPoint = riggingResult.Hooks[hookIndex].Reference;
                if (!hookPoint.IsValid)
                {
                    return CraneRiggingStepResult.Fail($"Hook point not calculated for crane {craneId}.");
                }

                var translation = Transform.Translation(hookPoint - blockHeelPoint);
                // Yaw about the block heel, so after translation the hook turns about its own reference point.
                var yaw = Transform.Rotation(
                    riggingResult.Hooks[hookIndex].YawDeg * Math.PI / 180,
                    Vector3d.ZAxis,
                    blockHeelPoint);
                // The yaw is applied first, about the heel; then the translation moves the heel
                // onto the hook point. The cargo transform comes last and takes the result from
                // cargo-local to world space.
                var localTransform = translation * yaw;
                var instanceTransform = cargoInstanceTransform * localTransform;

                // Set all custom attributes explicitly
                var hookAttributes = new ObjectAttributes
                {
                    LayerIndex = context.LayerContext.RiggingLayer,
                };
                hookAttributes.SetUserString("EllarixRiggingSource", "CraneRigging");
                hookAttributes.SetUserString("RiggingPartType", "CraneHook");
                hookAttributes.SetUserString(
                    "RiggingCargoId",
                    context.CargoId.ToString());
                hookAttributes.SetUserString(
                    "RiggingCraneId",
                    craneId.ToString());
                // Reactions are matched by HookIndex against the loop position, not by crane id,
                // and the load is written in the invariant culture.
                var hookReaction = forceResult?.HookReactions.FirstOrDefault(
                    reaction => reaction.HookIndex == hookIndex);
                if (hookReaction is not null)
                {
                    hookAttributes.SetUserString(
                        "HookLoadKn",
                        hookReaction.LoadKn.ToString(CultureInfo.InvariantCulture));
                }

                var objectId = context.Doc.Objects.AddInstanceObject(
                    hookDefinition.Index,
                    instanceTransform,
                    hookAttributes);

                // A failed insertion stops the step. Hooks already placed for earlier cranes
                // remain, and HookTopPoints is not stored.
                if (objectId == Guid.Empty)
                {
                    return CraneRiggingStepResult.Fail($"Failed to place crane hook block for crane {craneId}.");
                }

                // The top point goes through the same instance transform as the block, giving the
                // world point where the hoist line ends.
                var topPoint = blockTopPoint;
                topPoint.Transform(instanceTransform);
                topPoints[craneId] = topPoint;
            }

            // The state is set only after every hook has been placed successfully.
            context.SetState("HookTopPoints", topPoints);
            return CraneRiggingStepResult.Ok();
        }
    }
}
