/*
 * Pairs each rigged hook with a crane and rewrites the hook list in the order of context.CraneIds.
 * It needs "RiggingGeometryResult" and "CargoTransform" to be in the context state already. Each
 * hook reference is moved into world space with the cargo transform. Hooks are then paired with
 * one or two cranes by horizontal distance from each crane's swing base, and every crane's reach
 * is checked before the rigging result is changed and stored back.
 */
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Dto.WorkflowDto;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvoDex.Rhino.Workflows.CraneRigging.Steps;

public sealed class ResolveCraneHookAssignmentStep : ICraneRiggingWorkflowStep
{
    public string Name => "ResolveCraneHookAssignment";

    public CraneRiggingStepResult Execute(CraneRiggingWorkflowContext context)
    {
        if (!context.TryGetState<RiggingGeometryResult>("RiggingGeometryResult", out var rigging))
            return CraneRiggingStepResult.Fail("Rigging geometry not calculated.");

        if (!context.TryGetState<Transform>("CargoTransform", out var cargoTransform))
            return CraneRiggingStepResult.Fail("Cargo instance transform not available.");

        // Equal counts are also what keep the index-based pairing below within range.
        if (rigging.Hooks.Count != context.CraneIds.Count)
            return CraneRiggingStepResult.Fail(
                $"Rigging produced {rigging.Hooks.Count} hook(s) for {context.CraneIds.Count} crane(s).");

        var worldHooks = new List<(HookPlacement Placement, Point3d Reference)>(rigging.Hooks.Count);
        foreach (var hook in rigging.Hooks)
        {
            // Point3d is a struct, so transforming this copy leaves hook.Reference unchanged; the
            // world point is used only for pairing and the reach checks.
            var reference = hook.Reference;
            reference.Transform(cargoTransform);
            worldHooks.Add((hook, reference));
        }

        var cranes = new List<(int CraneId, Point3d SwingBase)>(context.CraneIds.Count);
        foreach (int craneId in context.CraneIds)
        {
            var crane = context.CraneInfoService.FindCraneById(context.Doc, craneId);
            if (crane == null)
                return CraneRiggingStepResult.Fail($"Crane '{craneId}' not found.");

            // Unset marks a crane without a defined swing base, so distances to it would be
            // meaningless.
            if (crane.SwingBasePoint == Point3d.Unset)
                return CraneRiggingStepResult.Fail($"Crane '{craneId}' has no valid swing base point.");

            cranes.Add((craneId, crane.SwingBasePoint));
        }

        List<(int CraneId, Point3d SwingBase)> orderedCranes;
        List<(HookPlacement Placement, Point3d Reference)> orderedHooks;

        if (cranes.Count == 1)
        {
            // A single crane takes the single rigged hook regardless of how far
            // its swing base is, so no proximity pairing applies.
            orderedCranes = cranes;
            orderedHooks = worldHooks;
        }
        else if (cranes.Count == 2)
        {
            // Two cranes share one rigging: pick the hook-to-crane pairing
            // that minimizes total horizontal swing-base-to-hook distance,
            // independent of how the pair is expressed in Context.CraneIds.
            double directDistance =
                HorizontalDistance(cranes[0].SwingBase, worldHooks[0].Reference) +
                HorizontalDistance(cranes[1].SwingBase, worldHooks[1].Reference);
            double swappedDistance =
                HorizontalDistance(cranes[0].SwingBase, worldHooks[1].Reference) +
                HorizontalDistance(cranes[1].SwingBase, worldHooks[0].Reference);

            orderedCranes = cranes;
            // For example, with cranes at (0,0) and (100,0) and hooks at (95,0) and (5,0), the
            // direct sum is 190 and the swapped sum is 10, so the hooks swap. A tie keeps the
            // direct order.
            orderedHooks = swappedDistance < directDistance
                ? new List<(HookPlacement, Point3d)> { worldHooks[1], worldHooks[0] }
                : worldHooks;
        }
        else
        {
            return CraneRiggingStepResult.Fail(
                $"Crane-to-hook pairing supports only one or two cranes, got {cranes.Count}.");
        }

        // All reach checks run before rigging is modified, so a failure leaves the stored geometry
        // result as it was.
        for (int i = 0; i < orderedCranes.Count; i++)
        {
            int craneId = orderedCranes[i].CraneId;
            var hookReference = orderedHooks[i].Reference;

            // Only the horizontal X and Y are passed, and the computed angles are discarded; this
            // is purely a reach test.
            if (!context.CraneInfoService.TryCalculateCraneAngleToHookPoint(
                    context.Doc, craneId, hookReference.X, hookReference.Y,
                    out _, out _))
            {
                return CraneRiggingStepResult.Fail($"Hook point is out of reach for crane {craneId}.");
            }
        }

        var craneIdToHook = new Dictionary<int, HookPlacement>();
        for (int i = 0; i < orderedCranes.Count; i++)
            craneIdToHook[orderedCranes[i].CraneId] = orderedHooks[i].Placement;

        // Rewrite "hooks" in the original Context.CraneIds order; the pairing
        // only changes which placement each crane receives.
        rigging.Hooks = context.CraneIds
            .Select(craneId => craneIdToHook[craneId])
            .ToList();
        // The primary HookReference and HookPoints follow the first crane in CraneIds and use the
        // placement's own reference, not the world point computed above.
        rigging.HookReference = rigging.Hooks[0].Reference;
        rigging.HookPoints = rigging.Hooks[0].Points;
        context.SetState("RiggingGeometryResult", rigging);
        return CraneRiggingStepResult.Ok();
    }

    /// <summary>
    /// Z is ignored, so height differences between the swing base and the hook do not affect the
    /// pairing.
    /// </summary>
    private static double HorizontalDistance(Point3d a, Point3d b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
