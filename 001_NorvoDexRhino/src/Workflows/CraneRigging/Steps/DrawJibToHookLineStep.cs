/*
 * Draws one vertical hoist line per selected crane, from the sheave height down to the top of that
 * crane's hook block. It reads the per-crane "SheavePoints" and "HookTopPoints" dictionaries from
 * the workflow state, keyed by crane id, so it must run after the hook placement step has stored
 * the hook tops. The points are used as they are, with no cargo transform. Each curve is tagged
 * with the CraneRigging source so the clear step can find and delete it.
 */
using NorvoDex.Core.Dto.WorkflowDto;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Collections.Generic;

namespace NorvoDex.Rhino.Workflows.CraneRigging.Steps
{
    public sealed class DrawJibToHookLineStep : ICraneRiggingWorkflowStep
    {
        public string Name => "DrawJibToHookLine";

        public CraneRiggingStepResult Execute(CraneRiggingWorkflowContext context)
        {
            if (!context.TryGetState<Dictionary<int, Point3d>>(
                    "SheavePoints",
                    out var sheavePoints))
            {
                return CraneRiggingStepResult.Fail("Sheave point not available.");
            }

            if (!context.TryGetState<Dictionary<int, Point3d>>(
                    "HookTopPoints",
                    out var hookTopPoints))
            {
                return CraneRiggingStepResult.Fail("Hook top point not available.");
            }

            // A missing or unset point for any crane aborts the step, but lines already added for
            // earlier cranes in this loop stay in the document.
            foreach (var craneId in context.CraneIds)
            {
                if (!sheavePoints.TryGetValue(craneId, out var sheavePoint) || sheavePoint == Point3d.Unset)
                {
                    return CraneRiggingStepResult.Fail($"Sheave point not available for crane {craneId}.");
                }

                if (!hookTopPoints.TryGetValue(craneId, out var hookTopPoint) || hookTopPoint == Point3d.Unset)
                {
                    return CraneRiggingStepResult.Fail($"Hook top point not available for crane {craneId}.");
                }

                // The start point takes X and Y from the hook top and only Z from the sheave, so
                // the line is always vertical. For example, sheave (10,5,40) and hook top
                // (12,6,15) give a line from (12,6,40) to (12,6,15).
                var line = new LineCurve(
                    new Point3d(hookTopPoint.X, hookTopPoint.Y, sheavePoint.Z),
                    hookTopPoint);
                var attributes = new ObjectAttributes { LayerIndex = context.LayerContext.RiggingLayer };
                attributes.SetUserString("EllarixRiggingSource", "CraneRigging");
                attributes.SetUserString("RiggingCargoId", context.CargoId.ToString());
                attributes.SetUserString("RiggingCraneId", craneId.ToString());
                attributes.SetUserString("RiggingPartType", "HoistLine");

                _ = context.Doc.Objects.AddCurve(line, attributes);
            }

            return CraneRiggingStepResult.Ok();
        }
    }
}
