/*
 * Converts a tower section's packing-list centre of gravity into definition coordinates. It
 * rotates the point in the XZ plane by the taper pitch, then shifts it by the end allowance and
 * the frame height.
 */
using Rhino.Geometry;

namespace NorvoDex.Core.Service.Cargo;

public static class TowerSectionCogCalculator
{
    public static bool TryCalculateDefinitionCog(
        Point3d packingListCog,
        double centerDistance,
        double odSmall,
        double odLarge,
        double addToLengthEachSide,
        double frameHeight,
        out Point3d definitionCog)
    {
        // definitionCog stays Unset whenever false is returned.
        definitionCog = Point3d.Unset;

        if (!packingListCog.IsValid ||
            centerDistance <= Rhino.RhinoMath.ZeroTolerance ||
            odSmall <= Rhino.RhinoMath.ZeroTolerance ||
            odLarge <= Rhino.RhinoMath.ZeroTolerance ||
            addToLengthEachSide < 0 ||
            frameHeight < 0)
        {
            return false;
        }

        var largeRadius = odLarge / 2.0;
        var smallRadius = odSmall / 2.0;
        // For example, ODs of 4000 and 3000 over 10000 give a pitch of −atan(0.05), about −2.86°,
        // and a COG of (10000, 0, 1000) rotates to about (10037.5, 0, 499.4).
        var pitchRadians = -Math.Atan2(largeRadius - smallRadius, centerDistance);
        var cosPitch = Math.Cos(pitchRadians);
        var sinPitch = Math.Sin(pitchRadians);

        var rotatedX = packingListCog.X * cosPitch - packingListCog.Z * sinPitch;
        var rotatedZ = packingListCog.X * sinPitch + packingListCog.Z * cosPitch;

        definitionCog = new Point3d(
            addToLengthEachSide + rotatedX,
            packingListCog.Y,
            frameHeight + rotatedZ);
        return definitionCog.IsValid;
    }
}
