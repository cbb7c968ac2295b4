/*
 * Places the single top spreader block at the one top-role placement in the rigging geometry. It
 * reads the geometry result, the cargo transform and the spreader definition index from context
 * state set by earlier steps. The block's bounding-box centre is mapped onto the placement frame,
 * the cargo transform then takes it to world space, and the instance is tagged with cargo, crane
 * and weight user strings.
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
    public sealed class PlaceTopSpreaderStep : ICraneRiggingWorkflowStep
    {
        public string Name => "PlaceTopSpreader";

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
                    CraneRiggingContextKeys.SpreaderDefinitionIndex,
                    out var defIndex))
            {
                return CraneRiggingStepResult.Fail("Spreader block definition not resolved.");
            }

            // The null and IsDeleted checks reject a stored index that no longer names a live
            // definition.
            var def = context.Doc.InstanceDefinitions[defIndex];
            if (def == null || def.IsDeleted)
                return CraneRiggingStepResult.Fail("Spreader block definition not found in document.");

            var bbox = BlockUtils.GetBoundingBoxBlockDefinition(def);
            if (!bbox.IsValid)
                return CraneRiggingStepResult.Fail("Invalid spreader block bounding box.");

            var selectedTop = context.Input.TopSpreader;
            if (selectedTop == null)
                return CraneRiggingStepResult.Fail("No top spreader selected.");

            var topPlacements = geo.SpreaderPlacements
                .Where(placement => placement.Role == SpreaderRole.Top)
                .ToList();

            // Exactly one top placement is required. Zero or two both fail with the count in the
            // message, rather than placing the first one or placing several.
            if (topPlacements.Count != 1)
                return CraneRiggingStepResult.Fail($"Expected one top spreader placement, but calculated {topPlacements.Count}.");

            var bboxCenter = bbox.Center;
            // With world axes at the bounding-box centre, PlaneToPlane lands that centre on the
            // frame origin.
            var sourcePlane = new Plane(
                bboxCenter,
                Vector3d.XAxis,
                Vector3d.YAxis);

            var targetFrame = topPlacements[0].ResolveFrame();

            var frameXform = Transform.PlaneToPlane(
                sourcePlane,
                new Plane(targetFrame.Origin, targetFrame.XAxis, targetFrame.YAxis));

            // The frame transform acts first in cargo-local space, and the cargo instance
            // transform then carries the result into world space.
            var xform = cargoXform * frameXform;

            var attr = new ObjectAttributes
            {
                LayerIndex = context.LayerContext.RiggingLayer,
                Name = selectedTop.Key
            };

            attr.SetUserString("EllarixRiggingSource", "CraneRigging");
            attr.SetUserString("RiggingCargoId", context.CargoId.ToString());
            attr.SetUserString("RiggingCraneId", context.CraneId.ToString());
            // Invariant culture fixes the decimal separator, so 2.25 tonnes is stored as "2.25"
            // whatever the locale.
            attr.SetUserString("RiggingWeight", selectedTop.WeightTons.ToString(CultureInfo.InvariantCulture));

            var added = context.Doc.Objects.AddInstanceObject(
                def.Index,
                xform,
                attr);

            // Guid.Empty means the document did not add the instance.
            if (added == Guid.Empty)
                return CraneRiggingStepResult.Fail("Failed to place spreader block.");

            return CraneRiggingStepResult.Ok();
        }
    }
}
