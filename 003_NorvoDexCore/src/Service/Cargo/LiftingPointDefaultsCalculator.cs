/*
 * Places four default lifting points on the top of an object's projected extents. The points are
 * pulled in from each end along X and numbered in order around the rectangle.
 */
using NorvoDex.Core.Dto.CargoDto;
using NorvoDex.Core.Models.Cargo;

namespace NorvoDex.Core.Service.Cargo;

public static class LiftingPointDefaultsCalculator
{
    private const double InsetMm = 500;
    private const double InsetRatio = 0.20;

    public static LiftingPointSet Create(ObjectGeometryProjection projection)
    {
        // The inset is the smaller of 500 and 20% of the length, so 2000 gives 400 and 6000 gives
        // 500. A zero or negative length gives no inset.
        var lengthInset = projection.LengthMm > 0
            ? Math.Min(InsetMm, projection.LengthMm * InsetRatio)
            : 0;
        var minX = projection.MinXMm + lengthInset;
        var maxX = projection.MaxXMm - lengthInset;
        var minY = projection.MinYMm;
        var maxY = projection.MaxYMm;
        var maxZ = projection.MaxZMm;

        return new LiftingPointSet
        {
            Points =
            {
                Corner(1, minX, minY, maxZ),
                Corner(2, minX, maxY, maxZ),
                Corner(3, maxX, maxY, maxZ),
                Corner(4, maxX, minY, maxZ),
            },
        };
    }

    /// <summary>
    /// Coordinates are rounded to whole units using Math.Round's default midpoint-to-even rule.
    /// </summary>
    private static LiftingPoint Corner(int index, double x, double y, double z)
    {
        return new LiftingPoint
        {
            Index = index,
            X = Math.Round(x),
            Y = Math.Round(y),
            Z = Math.Round(z),
        };
    }
}
