/*
 * Places one cargo shackle block at every cargo lifting point, oriented along the single straight
 * sling line that ends there. The step returns Ok without placing anything when belly slings are
 * enabled or when no shackle definition index is in the state. Placement planes are built in
 * cargo-local space from the rigging geometry. Each block's transform is then the cargo instance
 * transform composed with a plane-to-plane map. A failed insertion deletes the shackles already
 * added in this pass, so the step leaves all of them or none.
 */
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Dto.WorkflowDto;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NorvoDex.Rhino.Workflows.CraneRigging.Steps
{
    public sealed class PlaceCargoShacklesStep : ICraneRiggingWorkflowStep
    {
        public string Name => "PlaceCargoShackles";

        public CraneRiggingStepResult Execute(CraneRiggingWorkflowContext context)
        {
            if (context.Input.EnableBellySlings)
            {
                return CraneRiggingStepResult.Ok();
            }

            // A missing shackle definition index is treated as success, not as an error.
            if (!context.TryGetState<int>("CargoShackleDefinitionIndex", out var cargoShackleDefinitionIndex))
            {
                return CraneRiggingStepResult.Ok();
            }

            if (!context.TryGetState<RiggingGeometryResult>("RiggingGeometryResult", out var riggingResult))
            {
                return CraneRiggingStepResult.Fail("Local rigging geometry not calculated.");
            }

            // All planes are computed before the document is touched, so a geometry error never
            // leaves partial blocks.
            if (!TryCreatePlacementPlanes(
                    riggingResult,
                    out var placementPlanes,
                    out var planeError))
            {
                return CraneRiggingStepResult.Fail(planeError);
            }

            if (!context.TryGetState<Transform>("CargoTransform", out var cargoInstanceTransform))
            {
                return CraneRiggingStepResult.Fail("Cargo instance transform not available.");
            }

            // The definition is looked up by the stored index and must exist and not be deleted.
            var definition = context.Doc.InstanceDefinitions[cargoShackleDefinitionIndex];
            if (definition is null || definition.IsDeleted)
            {
                return CraneRiggingStepResult.Fail("Cargo shackle block definition not found in document.");
            }

            var attributes = new ObjectAttributes
            {
                LayerIndex = context.LayerContext.RiggingLayer,
                Name = definition.Name
            };
            attributes.SetUserString("EllarixRiggingSource", "CraneRigging");
            attributes.SetUserString("RiggingCargoId", context.CargoId.ToString());
            attributes.SetUserString("RiggingCraneId", context.CraneId.ToString());
            attributes.SetUserString("RiggingPartType", "CargoShackle");
            // The lookup's success is discarded, so whatever value the out variable holds is
            // written as the weight string in the invariant culture.
            _ = context.TryGetState<double>("CargoShackleWeightTons", out var cargoShackleWeightTons);
            attributes.SetUserString(
                "RiggingWeight",
                cargoShackleWeightTons.ToString(CultureInfo.InvariantCulture));

            var placedIds = new List<Guid>(placementPlanes.Count);
            foreach (var placementPlane in placementPlanes)
            {
                // The right-hand factor applies first: the block's WorldXY frame is mapped onto
                // the cargo-local placement plane, and the cargo transform then maps that result
                // into world space.
                var localToPlacementPlane = Transform.PlaneToPlane(Plane.WorldXY, placementPlane);
                var instanceTransform = cargoInstanceTransform * localToPlacementPlane;
                var objectId = context.Doc.Objects.AddInstanceObject(
                    definition.Index,
                    instanceTransform,
                    attributes);
                // Guid.Empty means the insertion failed. The shackles placed earlier in this loop
                // are deleted before the step fails.
                if (objectId == Guid.Empty)
                {
                    if (placedIds.Count > 0)
                    {
                        _ = context.Doc.Objects.Delete(placedIds, quiet: true);
                    }

                    return CraneRiggingStepResult.Fail("Failed to place cargo shackle block.");
                }

                placedIds.Add(objectId);
            }

            return CraneRiggingStepResult.Ok();
        }

        /// <summary>
        /// Builds one plane per lifting point, in order, with its origin at the point and its
        /// normal along the connected sling. Because x is perpendicular to the sling and y = sling
        /// × x, the normal x × y equals the sling direction. Any failure returns an empty list and
        /// a message using the point's one-based number.
        /// </summary>
        private static bool TryCreatePlacementPlanes(
            RiggingGeometryResult riggingResult,
            out IReadOnlyList<Plane> placementPlanes,
            out string error)
        {
            var planes = new List<Plane>(riggingResult.LiftingPoints.Count);

            for (var index = 0; index < riggingResult.LiftingPoints.Count; index++)
            {
                var liftingPoint = riggingResult.LiftingPoints[index];
                var connectedSlingUpperEndpoints = FindConnectedSlingUpperEndpoints(
                    riggingResult.SlingLines,
                    liftingPoint);
                // Exactly one connected straight sling is required; zero or several fail.
                if (connectedSlingUpperEndpoints.Count != 1)
                {
                    placementPlanes = Array.Empty<Plane>();
                    error = connectedSlingUpperEndpoints.Count == 0
                        ? $"Cargo lifting point {index + 1} has no connected straight sling line."
                        : $"Cargo lifting point {index + 1} has more than one connected straight sling line.";
                    return false;
                }

                var orientationVector = connectedSlingUpperEndpoints[0] - liftingPoint;
                if (!orientationVector.Unitize())
                {
                    placementPlanes = Array.Empty<Plane>();
                    error = $"Cargo lifting point {index + 1} has a zero-length straight sling line.";
                    return false;
                }

                // For a sling along (1,0,0), Z × sling gives x = (0,1,0) and y = (0,0,1). For a
                // vertical sling the cross product is zero, so world X is used instead, and for
                // (0,0,1) this gives y = (0,1,0).
                var xAxis = Vector3d.CrossProduct(Vector3d.ZAxis, orientationVector);
                if (!xAxis.Unitize())
                {
                    xAxis = Vector3d.XAxis;
                }

                var yAxis = Vector3d.CrossProduct(orientationVector, xAxis);
                if (!yAxis.Unitize())
                {
                    placementPlanes = Array.Empty<Plane>();
                    error = $"Could not resolve cargo shackle orientation at lifting point {index + 1}.";
                    return false;
                }

                // The plane is still checked, so a non-finite input point fails here instead of
                // placing a bad block.
                var placementPlane = new Plane(liftingPoint, xAxis, yAxis);
                if (!placementPlane.IsValid)
                {
                    placementPlanes = Array.Empty<Plane>();
                    error = $"Could not resolve cargo shackle placement plane at lifting point {index + 1}.";
                    return false;
                }

                planes.Add(placementPlane);
            }

            placementPlanes = planes;
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Returns the far end of every sling line that touches the lifting point, whichever end
        /// touches it. Matching uses exact Point3d equality, and a line with both ends on the point
        /// is ignored.
        /// </summary>
        private static List<Point3d> FindConnectedSlingUpperEndpoints(
            IReadOnlyList<Line> slingLines,
            Point3d liftingPoint)
        {
            var connectedEndpoints = new List<Point3d>();

            foreach (var slingLine in slingLines)
            {
                if (slingLine.From == liftingPoint && slingLine.To != liftingPoint)
                {
                    connectedEndpoints.Add(slingLine.To);
                    continue;
                }

                if (slingLine.To == liftingPoint && slingLine.From != liftingPoint)
                {
                    connectedEndpoints.Add(slingLine.From);
                }
            }

            return connectedEndpoints;
        }
    }
}
