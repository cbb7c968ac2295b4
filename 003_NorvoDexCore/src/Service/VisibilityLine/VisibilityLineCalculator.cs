using NorvoDex.Core.Dto.VisibilityLine;
using NorvoDex.Core.Service.Abstraction;
using NorvoDex.Core.Utils;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.VisibilityLine;

/// <summary>
/// Bridge visibility line (SOLAS V/22): the sight lines from the eye over the two obstruction
/// points come down to the waterline plane through the AP and FP draft points. The sea surface they
/// hide forward of the bow (the plane x = FP) may not exceed two ship lengths or 500 m, whichever is
/// less. Points are in model millimetres, Lpp and the distances in metres.
/// </summary>
public sealed class VisibilityLineCalculator : IVisibilityLineCalculator
{
    private const double MillimetresPerMetre = 1000.0;
    private const double MaximumRequiredMetres = 500.0;
    private const double Tolerance = MathUtils.DefaultTolerance;

    public VisibilityLineCalculationResult Calculate(VisibilityLineCalculationInput input)
    {
        if (input == null
            || !input.EyePoint.IsValid
            || !input.ObstructionPointMaxY.IsValid
            || !input.ObstructionPointMinY.IsValid
            || !input.AftDraftPoint.IsValid
            || !input.ForwardDraftPoint.IsValid
            || !MathUtils.IsFinite(input.ShipLppMetres)
            || input.ShipLppMetres <= 0.0)
        {
            return VisibilityLineCalculationResult.Failed(
                VisibilityLineCalculationFailure.InvalidInput,
                "Eye point, obstruction points, draft points and Lpp must all be valid.");
        }

        // The waterline plane holds the AP-FP line and the transverse (Y) axis, so it is level
        // across the ship and follows the trim along it. Its normal (-dz, 0, dx) points up.
        var waterline = input.ForwardDraftPoint - input.AftDraftPoint;
        if (waterline.X <= Tolerance)
        {
            return VisibilityLineCalculationResult.Failed(
                VisibilityLineCalculationFailure.DegenerateWaterline,
                "The AP-FP waterline has no length forward.");
        }

        var waterlineNormal = new Vector3d(-waterline.Z, 0.0, waterline.X);
        waterlineNormal.Unitize();

        if (!TryTraceSightLine(input, input.ObstructionPointMaxY, "max Y", waterlineNormal, out var waterlineMaxY, out var forwardMaxY, out var failure)
            || !TryTraceSightLine(input, input.ObstructionPointMinY, "min Y", waterlineNormal, out var waterlineMinY, out var forwardMinY, out failure))
        {
            return failure!;
        }

        // The forward sight line runs dead ahead in the eye's own longitudinal plane, over the
        // obstruction edge where that edge crosses the eye's Y (its nearer end when it does not).
        var obstructionEdge = input.ObstructionPointMaxY - input.ObstructionPointMinY;
        var edgeShare = Math.Abs(obstructionEdge.Y) > Tolerance
            ? MathUtils.Clamp((input.EyePoint.Y - input.ObstructionPointMinY.Y) / obstructionEdge.Y, 0.0, 1.0)
            : 0.5;
        var edgePoint = input.ObstructionPointMinY + edgeShare * obstructionEdge;
        var longitudinalDirection = new Vector3d(edgePoint.X - input.EyePoint.X, 0.0, edgePoint.Z - input.EyePoint.Z);
        longitudinalDirection.Unitize();
        Point3d? longitudinalWaterlinePoint = TryIntersectWaterline(input.EyePoint, longitudinalDirection, input.AftDraftPoint, waterlineNormal, out var point)
            ? point
            : null;

        // The sea is hidden up to the furthest-forward waterline intersection; one that falls aft
        // of the bow hides nothing forward of it.
        var hiddenMillimetres = Math.Max(waterlineMaxY.X, waterlineMinY.X) - input.ForwardDraftPoint.X;
        var planMaxY = new Vector3d(forwardMaxY.X - input.EyePoint.X, forwardMaxY.Y - input.EyePoint.Y, 0.0);
        var planMinY = new Vector3d(forwardMinY.X - input.EyePoint.X, forwardMinY.Y - input.EyePoint.Y, 0.0);

        return new VisibilityLineCalculationResult
        {
            RequiredMetres = Math.Min(2.0 * input.ShipLppMetres, MaximumRequiredMetres),
            ActualMetres = Math.Max(0.0, hiddenMillimetres) / MillimetresPerMetre,
            BlindZoneAngleDegrees = MathUtils.RadiansToAngle(Vector3d.VectorAngle(planMaxY, planMinY)),
            WaterlineIntersectionMaxY = waterlineMaxY,
            WaterlineIntersectionMinY = waterlineMinY,
            ForwardPlaneIntersectionMaxY = forwardMaxY,
            ForwardPlaneIntersectionMinY = forwardMinY,
            LongitudinalEyeDirection = longitudinalDirection,
            LongitudinalEyeWaterlineIntersection = longitudinalWaterlinePoint,
        };
    }

    /// <summary>
    /// Follows the sight line from the eye over one obstruction point to the waterline plane and to
    /// the forward plane x = FP.
    /// </summary>
    private static bool TryTraceSightLine(
        VisibilityLineCalculationInput input,
        Point3d obstructionPoint,
        string label,
        Vector3d waterlineNormal,
        out Point3d waterlinePoint,
        out Point3d forwardPlanePoint,
        out VisibilityLineCalculationResult? failure)
    {
        waterlinePoint = Point3d.Unset;
        forwardPlanePoint = Point3d.Unset;
        failure = null;

        var direction = obstructionPoint - input.EyePoint;
        if (direction.Length <= Tolerance)
        {
            failure = VisibilityLineCalculationResult.Failed(
                VisibilityLineCalculationFailure.DegenerateRay,
                $"The obstruction point ({label}) coincides with the eye point.");
            return false;
        }

        if (input.EyePoint.Z - obstructionPoint.Z <= Tolerance)
        {
            failure = VisibilityLineCalculationResult.Failed(
                VisibilityLineCalculationFailure.EyeNotAboveObstructions,
                $"The eye point must be above the obstruction point ({label}).");
            return false;
        }

        direction.Unitize();
        if (!TryIntersectWaterline(input.EyePoint, direction, input.AftDraftPoint, waterlineNormal, out waterlinePoint))
        {
            failure = VisibilityLineCalculationResult.Failed(
                VisibilityLineCalculationFailure.NoWaterlineIntersection,
                $"The sight line over the obstruction point ({label}) does not reach the waterline ahead.");
            return false;
        }

        // The eye must lie aft of the bow and the sight line must run forward to reach x = FP.
        var forwardStep = direction.X > Tolerance ? (input.ForwardDraftPoint.X - input.EyePoint.X) / direction.X : -1.0;
        if (forwardStep <= 0.0)
        {
            failure = VisibilityLineCalculationResult.Failed(
                VisibilityLineCalculationFailure.NoForwardPlaneIntersection,
                $"The sight line over the obstruction point ({label}) does not reach the forward perpendicular.");
            return false;
        }

        forwardPlanePoint = input.EyePoint + forwardStep * direction;
        return true;
    }

    /// <summary>
    /// The unit direction must come down toward the plane, and the eye must be above it, so the
    /// meeting point lies ahead of the eye.
    /// </summary>
    private static bool TryIntersectWaterline(Point3d eye, Vector3d direction, Point3d planePoint, Vector3d normal, out Point3d point)
    {
        point = Point3d.Unset;
        var descent = normal * direction;
        var eyeHeight = normal * (eye - planePoint);
        if (descent >= -Tolerance || eyeHeight <= 0.0)
            return false;

        point = eye + (-eyeHeight / descent) * direction;
        return true;
    }
}
