/*
 * Computes a cargo's transverse lever arm. This is the Y distance from the centre of gravity to
 * the nearer outer Y edge of the cargo's support boxes, converted from millimetres to metres. When
 * there are no usable boxes, when the support has no Y width, or when the COG is not strictly
 * inside the support, the result is 0.
 */
using Rhino.Geometry;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CargoDto;
using NorvoDex.Core.Utils;
using System.Linq;

namespace NorvoDex.Core.Service.Cargo;

public static class CargoStabilityLevelArmCalculator
{
    // The service prefers the type-specific boxes instead of treating both lists as a single shape.
    public static double CalculateLevelArmStability(
        CargoType cargoType,
        Point3d cog,
        CargoLevelArmSupportBoxes? supportBoxes)
    {
        // Missing support boxes or an unset COG give 0, not an error.
        if (supportBoxes == null || cog == Point3d.Unset)
        {
            return 0;
        }

        // Standard cargo uses the main geometry boxes. A tower section uses its frame boxes, but
        // only when it has at least one. Any other case gives 0.
        var boxes = cargoType switch
        {
            CargoType.Standard => supportBoxes.MainGeometryBoxes,
            CargoType.TowerSection when supportBoxes.FrameBoxes.Count > 0 => supportBoxes.FrameBoxes,
            _ => null
        };

        return boxes == null ? 0 : CalculateYLevelArm(cog, boxes);
    }

    private static double CalculateYLevelArm(Point3d cog, IEnumerable<BoundingBox> boxes)
    {
        var bounds = boxes.Where(b => b.IsValid).ToList();
        if (bounds.Count == 0)
        {
            return 0;
        }

        // The valid boxes are merged into one Y range, from the smallest min Y to the largest max
        // Y.
        var supportMinY = bounds.Min(b => b.Min.Y);
        var supportMaxY = bounds.Max(b => b.Max.Y);
        if (supportMaxY - supportMinY <= MathUtils.DefaultTolerance)
        {
            return 0;
        }

        // Example: support Y runs from −3000 to 5000 and COG Y is 1000, so min(4000, 4000) = 4000
        // mm is passed to MillimetersToMeters. A COG outside the range gives a negative distance
        // and therefore 0.
        var distanceToCenterLine = Math.Min(cog.Y - supportMinY, supportMaxY - cog.Y);
        return distanceToCenterLine <= MathUtils.DefaultTolerance
            ? 0
            : MathUtils.MillimetersToMeters(distanceToCenterLine);
    }
}
