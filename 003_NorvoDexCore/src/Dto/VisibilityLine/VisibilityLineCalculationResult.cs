/*
 * The immutable result of a visibility line calculation. It holds a failure code with a message,
 * the required and actual distances in metres, a blind zone angle, and several Rhino intersection
 * points with an eye direction vector.
 */
using Rhino.Geometry;

namespace NorvoDex.Core.Dto.VisibilityLine;

public sealed record VisibilityLineCalculationResult
{
    /// <summary>
    /// Success is derived from Failure, so a result counts as successful exactly when Failure is
    /// None.
    /// </summary>
    public bool IsSuccess => Failure == VisibilityLineCalculationFailure.None;
    public VisibilityLineCalculationFailure Failure { get; init; }
    public string Message { get; init; } = string.Empty;
    public double RequiredMetres { get; init; }
    public double ActualMetres { get; init; }
    public double BlindZoneAngleDegrees { get; init; }
    /// <summary>
    /// The points and the eye direction default to Rhino's Unset values rather than the origin, so
    /// unfilled geometry can be told apart from real geometry. The longitudinal waterline point
    /// uses null for the same purpose.
    /// </summary>
    public Point3d WaterlineIntersectionMaxY { get; init; } = Point3d.Unset;
    public Point3d WaterlineIntersectionMinY { get; init; } = Point3d.Unset;
    public Point3d ForwardPlaneIntersectionMaxY { get; init; } = Point3d.Unset;
    public Point3d ForwardPlaneIntersectionMinY { get; init; } = Point3d.Unset;
    public Vector3d LongitudinalEyeDirection { get; init; } = Vector3d.Unset;
    public Point3d? LongitudinalEyeWaterlineIntersection { get; init; }

    /// <summary>
    /// Creates a failed result that carries only the failure code and message. Its numeric fields
    /// stay zero and its geometry stays unset.
    /// </summary>
    public static VisibilityLineCalculationResult Failed(VisibilityLineCalculationFailure failure, string message)
        => new() { Failure = failure, Message = message };
}
