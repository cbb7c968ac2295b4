/*
 * Places the resolved lower spreader block at every lower-role spreader placement in the rigging
 * geometry. It reads the geometry result, the cargo transform and the definition index from
 * context state, so the steps that store them must run first. Each instance is mapped from the
 * block's bounding-box centre onto its placement frame, then into world space, and tagged with
 * cargo, crane and weight user strings.
 */
using System.Globalization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Core.Utils;
using NorvoDex.Rhino.Utils;

namespace NorvoDex.Rhino.Workflows.CraneRigging.Steps
{
    public sealed class PlaceLowerSpreadersStep : ICraneRiggingWorkflowStep
    {
        public string Name => "PlaceLowerSpreaders";

        public CraneRiggingStepResult Execute(CraneRiggingWorkflowContext context)
        {
            if (!context.TryGetState<RiggingGeometryResult>(
                    CraneRiggingContextKeys.RiggingGeometryResult,
                    out var geo))
            {
                return CraneRiggingStepResult.Fail("Local rigging geometry not calculated.");
            }

            if (!context.TryGetState<Transform>(CraneRiggingContextKeys.CargoTransform, out var cargoXform))
            {
                return CraneRiggingStepResult.Fail("Cargo instance transform not available.");
            }

            if (!context.TryGetState<int>(
                    CraneRiggingContextKeys.LowerSpreaderDefinitionIndex,
                    out var defIndex))
            {
                return CraneRiggingStepResult.Fail("Lower spreader block definition not resolved.");
            }

            // The null and IsDeleted checks reject a stored index that no longer names a live
            // definition.
            var def = context.Doc.InstanceDefinitions[defIndex];
            if (def == null || def.IsDeleted)
                return CraneRiggingStepResult.Fail("Lower spreader block definition not found in document.");

            var bbox = BlockUtils.GetBoundingBoxBlockDefinition(def);
            if (!bbox.IsValid)
                return CraneRiggingStepResult.Fail("Invalid lower spreader block bounding box.");

            var selectedLower = context.Input.CraneSpreader;
            if (selectedLower == null)
                return CraneRiggingStepResult.Fail("No lower spreader selected.");

            // Only lower-role placements are used here. Any number of them is accepted, but an
            // empty list fails the step.
            var lowerPlacements = geo.SpreaderPlacements
                .Where(p => p.Role == SpreaderRole.Lower)
                .ToList();

            if (lowerPlacements.Count == 0)
                return CraneRiggingStepResult.Fail("No lower spreader placements available.");

            // The source plane sits at the bounding-box centre with world axes, so PlaneToPlane
            // moves that centre onto the frame origin and turns the block's X and Y onto the
            // frame's axes.
            var sourcePlane = new Plane(
                bbox.Center,
                Vector3d.XAxis,
                Vector3d.YAxis);

            foreach (var placement in lowerPlacements)
            {
                var frame = placement.ResolveFrame();

                var frameXform = Transform.PlaneToPlane(
                    sourcePlane,
                    new Plane(frame.Origin, frame.XAxis, frame.YAxis));

                // Rhino applies the right operand first: the frame transform works in cargo-local
                // space, then the cargo instance transform carries the result into world space.
                var xform = cargoXform * frameXform;

                var attr = new ObjectAttributes
                {
                    LayerIndex = context.LayerContext.RiggingLayer,
                    Name = selectedLower.Key
                };

                attr.SetUserString("EllarixRiggingSource", "CraneRigging");
                attr.SetUserString("RiggingCargoId", context.CargoId.ToString());
                attr.SetUserString("RiggingCraneId", context.CraneId.ToString());
                // Invariant culture fixes the decimal separator, so a weight of 1.5 is stored as
                // "1.5" whatever the machine's locale.
                attr.SetUserString("RiggingWeight", selectedLower.WeightTons.ToString(CultureInfo.InvariantCulture));

                var added = context.Doc.Objects.AddInstanceObject(
                    def.Index,
                    xform,
                    attr);

                if (added == Guid.Empty)
                    return CraneRiggingStepResult.Fail("Failed to place lower spreader block.");
            }

            return CraneRiggingStepResult.Ok();
        }
    }
}
