using System.Collections.Generic;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Service;

/// <summary>
/// Proposes the two obstruction points of the visibility line from the onboard cargo: the cargo
/// whose top forward edge throws the sight shadow furthest forward on the AP-FP waterline obstructs
/// most, and the ends of that edge are returned, max Y first. Cargo whose top reaches the eye
/// height shadows without end and is taken first.
/// </summary>
internal static class VisibilityObstructionPointResolver
{
    public static bool TryResolve(
        Point3d eyePoint,
        IEnumerable<BoundingBox> cargoBounds,
        Point3d aftDraftPoint,
        Point3d forwardDraftPoint,
        double tolerance,
        out Point3d obstructionMaxY,
        out Point3d obstructionMinY,
        out string error)
    {
        obstructionMaxY = Point3d.Unset;
        obstructionMinY = Point3d.Unset;

        var waterlineLength = forwardDraftPoint.X - aftDraftPoint.X;
        if (waterlineLength <= tolerance)
        {
            error = "The AP-FP waterline has no longitudinal length.";
            return false;
        }

        var waterlineSlope = (forwardDraftPoint.Z - aftDraftPoint.Z) / waterlineLength;
        var waterlineZAtEye = aftDraftPoint.Z + (eyePoint.X - aftDraftPoint.X) * waterlineSlope;
        var furthestShadowX = double.NegativeInfinity;

        foreach (var box in cargoBounds ?? [])
        {
            // Only cargo reaching forward of the eye can hide the sea ahead of it.
            if (!box.IsValid || box.Max.X <= eyePoint.X + tolerance)
            {
                continue;
            }

            var edgeMaxY = new Point3d(box.Max.X, box.Max.Y, box.Max.Z);
            var edgeMinY = new Point3d(box.Max.X, box.Min.Y, box.Max.Z);
            var shadowX = ShadowX(eyePoint, edgeMaxY, waterlineZAtEye, waterlineSlope, tolerance);
            if (shadowX > furthestShadowX)
            {
                furthestShadowX = shadowX;
                obstructionMaxY = edgeMaxY;
                obstructionMinY = edgeMinY;
            }
        }

        if (double.IsNegativeInfinity(furthestShadowX))
        {
            error = "No onboard cargo lies forward of the eye point.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// X where the sight line from the eye over the point meets the waterline; a point at or above
    /// the eye never lets the line come down, so its shadow has no end.
    /// </summary>
    private static double ShadowX(Point3d eye, Point3d point, double waterlineZAtEye, double waterlineSlope, double tolerance)
    {
        var dx = point.X - eye.X;
        var dz = point.Z - eye.Z;
        var descent = dz - dx * waterlineSlope;
        if (dz >= -tolerance || descent >= -tolerance)
        {
            return double.PositiveInfinity;
        }

        var t = (waterlineZAtEye - eye.Z) / descent;
        return eye.X + t * dx;
    }
}
