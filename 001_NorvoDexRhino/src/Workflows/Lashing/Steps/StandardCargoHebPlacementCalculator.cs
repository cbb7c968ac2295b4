using System;
using System.Collections.Generic;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Service.Lashing;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Workflows.Lashing.Steps;

/// <summary>
/// Computes where HEB support beams go under a standard cargo, in the cargo definition's space.
/// Longitudinal: one row at the aft end and one at the fore end, beams along X, spread across Y.
/// Transverse: one row at the port side and one at the starboard side, beams turned to run along
/// Y, spread along X. Each beam's top touches the cargo bottom minus the vertical gap, and each row
/// sits inside the cargo footprint, inset by the edge gap. Beams along a row are spread in the
/// same groups as the stoppers.
/// </summary>
internal static class StandardCargoHebPlacementCalculator
{
    public static IReadOnlyList<StandardCargoHebPlacement> CalculatePlacements(
        BoundingBox cargoBounds,
        BoundingBox hebBlockBounds,
        StandardCargoHebDirection direction,
        int hebCountPerSide,
        double gapBetweenHebs,
        double gapFromCargoEdge,
        double verticalGapBelowCargo = 0)
    {
        if (!cargoBounds.IsValid || !hebBlockBounds.IsValid || hebCountPerSide <= 0)
        {
            return Array.Empty<StandardCargoHebPlacement>();
        }

        var hebLength = hebBlockBounds.Max.X - hebBlockBounds.Min.X;
        var hebWidth = hebBlockBounds.Max.Y - hebBlockBounds.Min.Y;
        var hebHeight = hebBlockBounds.Max.Z - hebBlockBounds.Min.Z;
        // The beam's top sits on the cargo bottom (less the gap), so its centre is half a beam
        // height lower.
        var centerZ = cargoBounds.Min.Z - verticalGapBelowCargo - hebHeight / 2.0;
        var results = new List<StandardCargoHebPlacement>(hebCountPerSide * 2);

        if (direction == StandardCargoHebDirection.Transverse)
        {
            // Turned a quarter turn, the beam's length lies along Y and its width along X.
            const double yaw = Math.PI / 2.0;
            var positions = StandardCargoStopperPlacementCalculator.GetDistributedPositions(
                cargoBounds.Min.X, cargoBounds.Max.X, cargoBounds.Center.X,
                hebCountPerSide, hebWidth, gapBetweenHebs, gapFromCargoEdge);
            var portY = cargoBounds.Min.Y + gapFromCargoEdge + hebLength / 2.0;
            var starboardY = cargoBounds.Max.Y - gapFromCargoEdge - hebLength / 2.0;

            foreach (var x in positions)
                results.Add(new StandardCargoHebPlacement(new Point3d(x, portY, centerZ), yaw));
            foreach (var x in positions)
                results.Add(new StandardCargoHebPlacement(new Point3d(x, starboardY, centerZ), yaw));

            return results;
        }

        var longitudinalPositions = StandardCargoStopperPlacementCalculator.GetDistributedPositions(
            cargoBounds.Min.Y, cargoBounds.Max.Y, cargoBounds.Center.Y,
            hebCountPerSide, hebWidth, gapBetweenHebs, gapFromCargoEdge);
        var aftX = cargoBounds.Min.X + gapFromCargoEdge + hebLength / 2.0;
        var foreX = cargoBounds.Max.X - gapFromCargoEdge - hebLength / 2.0;

        foreach (var y in longitudinalPositions)
            results.Add(new StandardCargoHebPlacement(new Point3d(aftX, y, centerZ), 0d));
        foreach (var y in longitudinalPositions)
            results.Add(new StandardCargoHebPlacement(new Point3d(foreX, y, centerZ), 0d));

        return results;
    }
}

/// <summary>
/// Where one HEB block's definition-box centre goes and how far it is turned about Z.
/// </summary>
internal sealed class StandardCargoHebPlacement
{
    public StandardCargoHebPlacement(Point3d blockCenter, double yawRadians)
    {
        BlockCenter = blockCenter;
        YawRadians = yawRadians;
    }

    public Point3d BlockCenter { get; }

    public double YawRadians { get; }
}
