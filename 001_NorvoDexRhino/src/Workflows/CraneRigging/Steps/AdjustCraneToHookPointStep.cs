/*
 * Moves each crane so its sheave sits over the matching computed hook point, then records each
 * crane's new sheave position. The step needs "RiggingGeometryResult" and "CargoTransform" already
 * in the context state, and it pairs hooks with cranes by index. For each crane it reads the crane
 * data, captures the current geometry, solves the swing angle and jib length for the hook's world
 * X and Y, then plans and executes the move. The sheave points are stored under "SheavePoints"
 * only after every crane has moved.
 */
using System;
using System.Collections.Generic;
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Rhino.Utils;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Workflows.CraneRigging.Steps;

/// <summary>
/// Adjusts each crane so its sheave reaches its corresponding hook point.
/// Re-resolves the sheave point after each crane move.
/// </summary>
public sealed class AdjustCraneToHookPointStep : ICraneRiggingWorkflowStep
{
    public string Name => "AdjustCraneToHookPoint";
    public CraneRiggingStepResult Execute(CraneRiggingWorkflowContext context)
    {
        if (!context.TryGetState<Core.Dto.CraneDto.RiggingGeometryResult>(
                "RiggingGeometryResult",
                out var geometry))
            return CraneRiggingStepResult.Fail("Hook point not calculated.");

        if (!context.TryGetState<Transform>("CargoTransform", out var cargoTransform))
            return CraneRiggingStepResult.Fail("Cargo instance transform not available.");

        // Because hooks pair with cranes by position, the counts must match; three hooks for
        // cranes [7, 9] fail with "Rigging produced 3 hook(s) for 2 crane(s)."
        if (geometry.Hooks.Count != context.CraneIds.Count)
        {
            return CraneRiggingStepResult.Fail(
                $"Rigging produced {geometry.Hooks.Count} hook(s) for {context.CraneIds.Count} crane(s).");
        }

        var updatedSheavePoints = new Dictionary<int, Point3d>();

        // Each hook index maps to the same-index crane
        for (var i = 0; i < context.CraneIds.Count; i++)
        {
            var craneId = context.CraneIds[i];

            // Get crane data fresh: jib reference and base point
            var crane = context.CraneInfoService.FindCraneById(context.Doc, craneId);

            if (crane?.Jib == null)
                return CraneRiggingStepResult.Fail($"Crane '{craneId}' not found or has no jib.");

            if (crane.SwingBasePoint == Point3d.Unset)
                return CraneRiggingStepResult.Fail($"Crane '{craneId}' has no valid swing base point.");

            // Captures the crane's current geometry, which Plan uses as the starting state of the
            // move.
            var moveContext = context.CraneOperationService.Capture(
                context.Doc,
                new Core.Dto.CraneDto.CraneMoveRequest { CraneId = craneId });
            if (moveContext is null)
                return CraneRiggingStepResult.Fail($"Could not capture crane geometry for crane '{craneId}'.");

            if (moveContext.PrimaryCrane.JibLengthMm <= 0)
                return CraneRiggingStepResult.Fail("Jib length is zero or negative.");

            // Transform the hook point to world space
            var localHook = geometry.Hooks[i].Reference;
            // The hook reference is relative to the cargo, and applying the cargo instance
            // transform gives its world position.
            var worldHook = localHook;
            worldHook.Transform(cargoTransform);

            // Only X and Y are passed, so the reach check ignores the hook's height.
            var isReachable = context.CraneInfoService.TryCalculateCraneAngleToHookPoint(
                context.Doc, craneId,
                worldHook.X, worldHook.Y,
                out var newSwingAngle,
                out var newJibLength);

            if (!isReachable)
                return CraneRiggingStepResult.Fail($"Hook point is out of reach for crane {craneId}.");

            var plan = context.CraneOperationService.Plan(context.Doc, moveContext, newSwingAngle, newJibLength);
            // A failure here returns at once, and cranes earlier in the loop stay in their new
            // positions.
            var execution = context.CraneOperationService.Execute(context.Doc, plan);
            if (!execution.success)
                return CraneRiggingStepResult.Fail(execution.errorMessage);

            // Re-read sheave point after crane moved
            var updatedCrane = context.CraneInfoService.FindCraneById(context.Doc, craneId);
            // Crane data is read again because the move changed it. A crane whose sheave cannot be
            // found is only logged and left out, so the dictionary can hold fewer entries than
            // CraneIds.
            var sheavePoint = updatedCrane?.CurrentSheavePoint ?? Point3d.Unset;
            if (sheavePoint != Point3d.Unset)
            {
                updatedSheavePoints[craneId] = sheavePoint;
            }
            else
            {
                Logger.Warn($"AdjustCraneToHookPoint: Could not re-resolve sheave point for crane {craneId}.");
            }
        }

        context.SetState("SheavePoints", updatedSheavePoints);
        return CraneRiggingStepResult.Ok();
    }
}
