/*
 * Turns the cargo-local sling geometry computed earlier into document curves. Each straight sling
 * line becomes a LineCurve and each sling polyline path becomes a PolylineCurve, and both are
 * mapped into world space through the stored cargo instance transform. The step needs
 * "RiggingGeometryResult" and "CargoTransform" in the workflow state. All curves share one
 * attribute set carrying the CraneRigging source, cargo id and crane id, which is what the clear
 * step matches on.
 */
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Dto.WorkflowDto;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Linq;

namespace NorvoDex.Rhino.Workflows.CraneRigging.Steps
{
    public sealed class DrawRiggingStep : ICraneRiggingWorkflowStep
    {
        public string Name => "DrawRigging";

        public CraneRiggingStepResult Execute(CraneRiggingWorkflowContext context)
        {
            if (!context.TryGetState<RiggingGeometryResult>(
                    "RiggingGeometryResult",
                    out var riggingResult))
            {
                return CraneRiggingStepResult.Fail("Hook point not calculated.");
            }

            if (!context.TryGetState<Transform>(
                    "CargoTransform",
                    out var cargoToWorld))
            {
                return CraneRiggingStepResult.Fail("Cargo instance transform not available.");
            }

            var slingLines = riggingResult.SlingLines;
            var slingPaths = riggingResult.SlingPolylinePaths;
            // The step fails only when both collections are empty; either one on its own is enough
            // to draw.
            if (slingLines.Count == 0 && slingPaths.Count == 0)
            {
                return CraneRiggingStepResult.Fail("No rigging lines available.");
            }

            // This single attribute instance is reused for every curve and is tagged with
            // context.CraneId, not a per-crane id.
            var attributes = new ObjectAttributes();
            attributes.LayerIndex = context.LayerContext.RiggingLayer;
            attributes.SetUserString("EllarixRiggingSource", "CraneRigging");
            attributes.SetUserString("RiggingCargoId", context.CargoId.ToString());
            attributes.SetUserString("RiggingCraneId", context.CraneId.ToString());

            for (var index = 0; index < slingLines.Count; index++)
            {
                var line = slingLines[index];
                var worldStart = line.From;
                var worldEnd = line.To;
                // Point3d is a struct, so the From and To copies are transformed without altering
                // the lines held in the rigging result.
                worldStart.Transform(cargoToWorld);
                worldEnd.Transform(cargoToWorld);
                var lineCurve = new LineCurve(worldStart, worldEnd);
                _ = context.Doc.Objects.AddCurve(lineCurve, attributes);
            }

            foreach (var path in slingPaths)
            {
                // A path with fewer than two points cannot form a polyline, so it is skipped
                // rather than failing the step.
                if (path.Count < 2)
                {
                    continue;
                }

                // The projection is lazy and runs when PolylineCurve enumerates it; each point is
                // a struct copy, so the stored path stays cargo-local.
                var worldPoints = path.Select(point =>
                {
                    var worldPoint = point;
                    worldPoint.Transform(cargoToWorld);
                    return worldPoint;
                });
                var polyline = new PolylineCurve(worldPoints);

                _ = context.Doc.Objects.AddCurve(polyline, attributes);
            }

            return CraneRiggingStepResult.Ok();
        }
    }
}
