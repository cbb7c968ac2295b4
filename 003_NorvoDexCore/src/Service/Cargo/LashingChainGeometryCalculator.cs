/*
 * Derives a lashing chain's geometry from its two end points. TryCalculate runs the chain from the
 * higher end down to the lower end. It measures the plan length and the angle above horizontal,
 * and the plan angle from the Y axis comes from CalculateHorizontalAngle. The signs of the X and Y
 * components set the longitudinal and transverse directions, with values within tolerance of zero
 * giving None. Invalid or coincident points return false and the default result.
 */
using System;
using NorvoDex.Core.Dto.LashingDto;
using NorvoDex.Core.Utils;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.Cargo;

/// <summary>
/// Result of a successful TryCalculate; it stays default when the calculation fails.
/// </summary>
public readonly struct LashingChainGeometryCalculation
{
    public LashingChainGeometryCalculation(
        LashingTransverseDirection transverseDirection,
        LashingLongitudinalDirection longitudinalDirection,
        double verticalAngle,
        double horizontalAngle,
        double horizontalDistance)
    {
        TransverseDirection = transverseDirection;
        LongitudinalDirection = longitudinalDirection;
        VerticalAngle = verticalAngle;
        HorizontalAngle = horizontalAngle;
        HorizontalDistance = horizontalDistance;
    }

    public LashingTransverseDirection TransverseDirection { get; }

    public LashingLongitudinalDirection LongitudinalDirection { get; }

    public double VerticalAngle { get; }

    public double HorizontalAngle { get; }

    public double HorizontalDistance { get; }
}

public static class LashingChainGeometryCalculator
{
    public static bool TryCalculate(
        Point3d firstPoint,
        Point3d secondPoint,
        out LashingChainGeometryCalculation calculation)
    {
        // The out value is set first so that every false return still leaves it defined.
        calculation = default;

        if (!firstPoint.IsValid || !secondPoint.IsValid)
        {
            return false;
        }

        if (firstPoint.DistanceTo(secondPoint) <= MathUtils.DefaultTolerance)
        {
            return false;
        }

        // On equal heights firstPoint counts as the upper end. The vector always runs from the
        // upper end to the lower end, so its Z is never positive.
        var upperPoint = firstPoint.Z >= secondPoint.Z ? firstPoint : secondPoint;
        var chainVector = (firstPoint.Z >= secondPoint.Z ? secondPoint : firstPoint) - upperPoint;

        var horizontalDistance = Math.Sqrt(chainVector.X * chainVector.X + chainVector.Y * chainVector.Y);
        var verticalComponent = Math.Abs(chainVector.Z);
        // A chain with no plan length is vertical, and it is given 90 instead of dividing by zero.
        // Example: a horizontal distance of 3 and a drop of 3 give atan(1), half of that 90.
        var verticalAngle = horizontalDistance <= MathUtils.DefaultTolerance
            ? 90.0
            : MathUtils.RadiansToAngle(Math.Atan(verticalComponent / horizontalDistance));
        var horizontalAngle = CalculateHorizontalAngle(chainVector.X, chainVector.Y);

        // The directions describe where the lower end lies relative to the upper end. A lower end
        // at smaller Y resolves to Port, and one at smaller X resolves to Forward.
        calculation = new LashingChainGeometryCalculation(
            ResolveTransverseDirection(chainVector.Y),
            ResolveLongitudinalDirection(chainVector.X),
            verticalAngle,
            horizontalAngle,
            horizontalDistance);
        return true;
    }

    private static double CalculateHorizontalAngle(double xComponent, double yComponent)
    {
        var xMagnitude = Math.Abs(xComponent);
        var yMagnitude = Math.Abs(yComponent);

        // A purely vertical chain has no plan direction, so it gets 0.
        if (xMagnitude <= MathUtils.DefaultTolerance && yMagnitude <= MathUtils.DefaultTolerance)
        {
            return 0;
        }

        // Atan2 is given |x| before |y|, so the angle is measured from the Y axis and always falls
        // in the first quadrant. A purely transverse chain gives 0, a purely longitudinal one
        // gives a quarter turn, and equal components give half of that.
        return MathUtils.RadiansToAngle(Math.Atan2(xMagnitude, yMagnitude));
    }

    // Port direction is negative transverse Y. A component within tolerance of zero resolves to None.
    private static LashingTransverseDirection ResolveTransverseDirection(double yComponent)
    {
        if (yComponent < -MathUtils.DefaultTolerance)
        {
            return LashingTransverseDirection.Port;
        }

        if (yComponent > MathUtils.DefaultTolerance)
        {
            return LashingTransverseDirection.Starboard;
        }

        return LashingTransverseDirection.None;
    }

    // Forward direction is negative longitudinal X. A component within tolerance of zero resolves to None.
    private static LashingLongitudinalDirection ResolveLongitudinalDirection(double xComponent)
    {
        if (xComponent < -MathUtils.DefaultTolerance)
        {
            return LashingLongitudinalDirection.Forward;
        }

        if (xComponent > MathUtils.DefaultTolerance)
        {
            return LashingLongitudinalDirection.Aft;
        }

        return LashingLongitudinalDirection.None;
    }
}
