/*
 * Derives a stopper's facing from a Rhino transform. The yaw of the transformed X axis is measured
 * in the XY plane, rounded to a whole degree and matched to one of four cardinal angles, each of
 * which maps to a single transverse or longitudinal direction. Any other yaw, or an X axis
 * standing vertical, yields None for both. CreateCalculation then pairs the directions with a beta
 * angle.
 */
using NorvoDex.Core.Dto.LashingDto;
using NorvoDex.Core.Utils;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.Cargo;

public static class LashingStopperDirectionCalculator
{
    private const double AngleToleranceDegrees = 1e-6;

    public static LashingStopperDirectionCalculation ResolveDirection(Transform transform)
    {
        var yawDegrees = GetYawDegrees(transform);
        if (double.IsNaN(yawDegrees))
        {
            return CreateCalculation(
                LashingTransverseDirection.None,
                LashingLongitudinalDirection.None);
        }

        // Because the yaw is rounded first, 89.7° becomes 90 and maps to Starboard. A yaw of 45°
        // matches nothing and returns None/None with beta 0.
        var roundedAngle = MathUtils.Round(yawDegrees, 0);
        if (IsSameAngle(roundedAngle, 0))
        {
            return CreateCalculation(
                LashingTransverseDirection.None,
                LashingLongitudinalDirection.Aft);
        }

        if (IsSameAngle(roundedAngle, 180))
        {
            return CreateCalculation(
                LashingTransverseDirection.None,
                LashingLongitudinalDirection.Forward);
        }

        if (IsSameAngle(roundedAngle, 90))
        {
            return CreateCalculation(
                LashingTransverseDirection.Starboard,
                LashingLongitudinalDirection.None);
        }

        if (IsSameAngle(roundedAngle, -90))
        {
            return CreateCalculation(
                LashingTransverseDirection.Port,
                LashingLongitudinalDirection.None);
        }

        return CreateCalculation(
            LashingTransverseDirection.None,
            LashingLongitudinalDirection.None);
    }

    private static double GetYawDegrees(Transform transform)
    {
        // M00 and M10 are the X and Y parts of the transformed X axis, so translation and the Z
        // part are ignored.
        var xAxisX = transform.M00;
        var xAxisY = transform.M10;

        // An X axis pointing straight up or down has no horizontal direction, so the yaw is
        // undefined.
        if (Math.Sqrt(xAxisX * xAxisX + xAxisY * xAxisY) <= Rhino.RhinoMath.ZeroTolerance)
        {
            return double.NaN;
        }

        return MathUtils.NormalizeAngleDegrees(
            MathUtils.RadiansToAngle(Math.Atan2(xAxisY, xAxisX)));
    }

    private static bool IsSameAngle(double actualDegrees, double expectedDegrees)
    {
        return Math.Abs(MathUtils.NormalizeAngleDegrees(actualDegrees - expectedDegrees)) <= AngleToleranceDegrees;
    }

    private static LashingStopperDirectionCalculation CreateCalculation(
        LashingTransverseDirection transverseDirection,
        LashingLongitudinalDirection longitudinalDirection)
    {
        return new LashingStopperDirectionCalculation(
            transverseDirection,
            longitudinalDirection,
            CalculateBeta(transverseDirection, longitudinalDirection));
    }

    private static double CalculateBeta(
        LashingTransverseDirection transverseDirection,
        LashingLongitudinalDirection longitudinalDirection)
    {
        // Each result has at most one non-None direction, so checking transverse first never hides
        // a longitudinal one. Port or Starboard gives beta 0, and Forward or Aft gives 90.
        if (transverseDirection == LashingTransverseDirection.Port ||
            transverseDirection == LashingTransverseDirection.Starboard)
        {
            return 0;
        }

        if (longitudinalDirection == LashingLongitudinalDirection.Forward ||
            longitudinalDirection == LashingLongitudinalDirection.Aft)
        {
            return 90;
        }

        return 0;
    }
}
