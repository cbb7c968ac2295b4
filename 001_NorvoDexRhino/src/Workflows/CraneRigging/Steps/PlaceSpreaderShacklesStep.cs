/*
 * Places a shackle block at each spreader shackle placement whose role and level match a shackle
 * definition stored for the top or lower spreader. Definitions come from the spreader rigging data
 * in context state, and the geometry result and cargo transform are needed whenever any definition
 * exists. Each placement gets a plane built from its pin and load axes, the block origin is mapped
 * onto it, and the cargo transform is applied. A failure, including an exception, deletes the
 * shackles this step already added before the failed result is returned.
 */
using System.Globalization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Rhino.Utils;

namespace NorvoDex.Rhino.Workflows.CraneRigging.Steps
{
    public sealed class PlaceSpreaderShacklesStep : ICraneRiggingWorkflowStep
    {
        public string Name => "PlaceSpreaderShackles";

        public CraneRiggingStepResult Execute(CraneRiggingWorkflowContext context)
        {
            // A missing state entry yields an empty list rather than a failure, so either spreader
            // may have no shackles.
            var topDefinitions = GetDefinitions(context, CraneRiggingContextKeys.TopSpreaderRiggingData);
            var lowerDefinitions = GetDefinitions(context, CraneRiggingContextKeys.LowerSpreaderRiggingData);

            // With no definitions at all the step succeeds before it checks the geometry state, so
            // it does nothing when no shackles are configured.
            if (topDefinitions.Count == 0 && lowerDefinitions.Count == 0)
            {
                return CraneRiggingStepResult.Ok();
            }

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

            // Records each instance added in this run, so that RollBackAndFail can delete them
            // after a later failure.
            var addedIds = new List<Guid>();

            try
            {
                foreach (var placement in geo.SpreaderShacklePlacements)
                {
                    // SingleOrDefault throws when two definitions share a level, and the catch
                    // below turns that into a rollback. A placement whose level has no definition,
                    // or whose role is neither Top nor Lower, is skipped.
                    var definition = (placement.SpreaderRole switch
                    {
                        SpreaderRole.Top => topDefinitions,
                        SpreaderRole.Lower => lowerDefinitions,
                        _ => Array.Empty<SpreaderShackleDefinition>()
                    }).SingleOrDefault(definition => definition.Level == placement.Level);

                    if (definition == null)
                        continue;

                    var instanceDefinition = context.Doc.InstanceDefinitions[definition.DefinitionIndex];
                    if (instanceDefinition == null || instanceDefinition.IsDeleted)
                        return RollBackAndFail(context, addedIds, "Spreader shackle block definition not found in document.");

                    if (!TryCreatePlacementPlane(placement, out var placementPlane))
                        return RollBackAndFail(context, addedIds, $"Could not resolve {placement.SpreaderRole.ToString().ToLowerInvariant()} spreader shackle orientation.");

                    // Unlike in the spreader steps, the block's own origin is what lands on the
                    // attachment point, not its bounding-box centre.
                    var sourcePlane = new Plane(
                        Point3d.Origin,
                        Vector3d.XAxis,
                        Vector3d.YAxis);

                    var attr = new ObjectAttributes
                    {
                        LayerIndex = context.LayerContext.RiggingLayer,
                        Name = instanceDefinition.Name
                    };

                    attr.SetUserString("EllarixRiggingSource", "CraneRigging");
                    attr.SetUserString("RiggingCargoId", context.CargoId.ToString());
                    attr.SetUserString("RiggingCraneId", context.CraneId.ToString());
                    attr.SetUserString("RiggingPartType", "SpreaderShackle");
                    attr.SetUserString("RiggingWeight", definition.WeightTons.ToString(CultureInfo.InvariantCulture));

                    var frameXform = Transform.PlaneToPlane(
                        sourcePlane,
                        placementPlane);

                    var xform = cargoXform * frameXform;

                    var added = context.Doc.Objects.AddInstanceObject(
                        instanceDefinition.Index,
                        xform,
                        attr);

                    if (added == Guid.Empty)
                        return RollBackAndFail(context, addedIds, "Failed to place spreader shackle block.");

                    addedIds.Add(added);
                }
            }
            catch (Exception ex)
            {
                return RollBackAndFail(
                    context,
                    addedIds,
                    $"Failed to place spreader shackle block: {ex.Message}");
            }

            return CraneRiggingStepResult.Ok();
        }

        private static IReadOnlyList<SpreaderShackleDefinition> GetDefinitions(
            CraneRiggingWorkflowContext context,
            string stateKey)
        {
            return context.TryGetState<SpreaderRiggingData>(stateKey, out var data)
                ? data.ShackleDefinitions
                : Array.Empty<SpreaderShackleDefinition>();
        }

        /// <summary>
        /// Builds a plane at the attachment point with X along the pin axis and Y along load × pin,
        /// so its normal follows the part of the load direction perpendicular to the pin. For
        /// example, pin (1,0,0) and load (0,0,-1) give Y (0,-1,0) and normal (0,0,-1). A zero pin
        /// or load vector, or parallel axes giving a zero cross product, makes Unitize fail, and
        /// the method returns false with Plane.Unset.
        /// </summary>
        internal static bool TryCreatePlacementPlane(
            SpreaderShacklePlacement placement,
            out Plane placementPlane)
        {
            var pinAxis = placement.PinAxis;
            var loadAxis = placement.LoadAxis;
            var yAxis = Vector3d.CrossProduct(loadAxis, pinAxis);

            if (!pinAxis.Unitize() || !loadAxis.Unitize() || !yAxis.Unitize())
            {
                placementPlane = Plane.Unset;
                return false;
            }

            placementPlane = new Plane(placement.AttachmentPoint, pinAxis, yAxis);
            return placementPlane.IsValid;
        }

        private static CraneRiggingStepResult RollBackAndFail(
            CraneRiggingWorkflowContext context,
            IReadOnlyList<Guid> addedIds,
            string message)
        {
            // Quiet deletion removes only the instances this step added. When none were added, the
            // method just builds the failure.
            if (addedIds.Count > 0)
                context.Doc.Objects.Delete(addedIds, quiet: true);

            return CraneRiggingStepResult.Fail(message);
        }
    }
}
