using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Utils;
using Rhino;
using Rhino.Geometry;
using System;

namespace NorvoDex.Rhino.Service.CraneMotion;

public static class RiggingMotionTransformResolver
{
    /// <summary>
    /// Converts one hook roller tracing into a rigid object transform while
    /// preserving derived swing and optionally the original hook Z.
    /// </summary>
    public static Transform ResolveSingle(CraneHookState hook, RiggingMoveAngle moveAngle, bool keepRigAtCurrentHeight)
    {
        // keepRigAtCurrentHeight drops only the Z change; the rig still follows the hook in XY.
        var verticalShift = keepRigAtCurrentHeight ? 0.0 : hook.HookEnd.Z - hook.HookStart.Z;
        var translate = Transform.Translation(hook.HookEnd.X - hook.HookStart.X, hook.HookEnd.Y - hook.HookStart.Y, verticalShift);
        // Only the free angle copies the swing. The fixed angle, or zero swing, gives a pure
        // translation.
        if (moveAngle != RiggingMoveAngle.FreeAngle || MathUtils.IsZero(hook.SwingDeltaDeg))
            return translate;

        // Apply the starting XY translation first, then rotate in the ending
        // hook's horizontal frame so only swing changes the copied angle.
        var rotate = Transform.Rotation(MathUtils.AngleToRadians(hook.SwingDeltaDeg), Vector3d.ZAxis, hook.HookEnd);
        return rotate * translate;
    }

    /// <summary>
    /// Converts the midpoint and chord direction of two concurrent hook
    /// tracings into a rigid transform keeping their moved span parallel.
    /// </summary>
    public static Transform ResolveTandem(CraneHookState primaryHook, CraneHookState partnerHook, bool keepRigAtCurrentHeight)
    {
        var startCenter = Midpoint(primaryHook.HookStart, partnerHook.HookStart);
        var endCenter = Midpoint(primaryHook.HookEnd, partnerHook.HookEnd);
        // The difference is not wrapped, which is harmless because θ and θ±2π give the same
        // rotation. Example: a chord along +X (0) that ends along +Y (π/2) rotates by π/2.
        var spanRotationRadians = CalculateXyDirectionAngleRadians(primaryHook.HookEnd, partnerHook.HookEnd)
            - CalculateXyDirectionAngleRadians(primaryHook.HookStart, partnerHook.HookStart);
        var spanRotation = Transform.Rotation(spanRotationRadians, Vector3d.ZAxis, startCenter);
        // This equals ResolveTandemVerticalShift: the midpoint Z change is the average of the two
        // hooks' Z changes.
        var verticalShift = keepRigAtCurrentHeight ? 0.0 : endCenter.Z - startCenter.Z;
        var translate = Transform.Translation(endCenter.X - startCenter.X, endCenter.Y - startCenter.Y, verticalShift);

        // Rotate about the original midpoint, then move that midpoint to its
        // ending midpoint. The tandem rig thus retains its separation and line.
        return translate * spanRotation;
    }

    /// <summary>
    /// This must stay equal to the Z part of ResolveTandem's translation, so rope and rig heights
    /// agree.
    /// </summary>
    public static double ResolveTandemVerticalShift(CraneHookState primaryHook, CraneHookState partnerHook, bool keepRigAtCurrentHeight)
    {
        if (keepRigAtCurrentHeight)
            return 0.0;

        return 0.5 * (
            (primaryHook.HookEnd.Z - primaryHook.HookStart.Z)
            + (partnerHook.HookEnd.Z - partnerHook.HookStart.Z));
    }

    /// <summary>
    /// The rope is stretched in Z about its lower end, then translated, so the upper end lands at
    /// HookEnd.Z. Example: lower 0, upper 10000, HookEnd.Z 12000, shift 500 gives scaleZ 1.15; the
    /// ends finish at 500 and 12000.
    /// </summary>
    public static Transform ResolveHoistLine(Point3d lineStart, Point3d lineEnd, CraneHookState hook, double lowerShiftZ)
    {
        if (!lineStart.IsValid || !lineEnd.IsValid)
            throw new ArgumentException("Hoist line endpoints must be valid.");

        // A drawn rope is often drawn from the hook upward or from the sheave
        // downward. Use world Z, never its stored order, to identify the ends.
        var upperPoint = lineStart.Z >= lineEnd.Z ? lineStart : lineEnd;
        var lowerPoint = lineStart.Z >= lineEnd.Z ? lineEnd : lineStart;
        var sourceLength = upperPoint.Z - lowerPoint.Z;
        if (MathUtils.IsZero(sourceLength))
            throw new InvalidOperationException("Hoist line must have a positive vertical span.");

        var translateLowerEnd = Transform.Translation(
            hook.HookEnd.X - hook.HookStart.X,
            hook.HookEnd.Y - hook.HookStart.Y,
            lowerShiftZ);
        var translatedSheaveZ = lowerPoint.Z + lowerShiftZ;
        var scaleZ = (hook.HookEnd.Z - translatedSheaveZ) / sourceLength;
        // A non-positive scale would collapse or flip the rope, so only the translation is
        // returned.
        if (MathUtils.LessThanOrEqual(scaleZ, 0.0))
            return translateLowerEnd;

        var scale = Transform.Scale(
            new Plane(lowerPoint, Vector3d.XAxis, Vector3d.YAxis),
            1.0,
            1.0,
            scaleZ);

        return translateLowerEnd * scale;
    }

    /// <summary>
    /// The upper end is moved to targetUpperZ, then the rope is scaled about it so the lower end
    /// lands at its old Z plus lowerShiftZ. Example: 0..10000, target 12000, shift 500 gives a
    /// factor of 1.15.
    /// </summary>
    public static Transform ResolveHoistLineWithTargetUpperZ(Point3d lineStart, Point3d lineEnd, double targetUpperZ, double lowerShiftZ)
    {
        if (!lineStart.IsValid || !lineEnd.IsValid)
            throw new ArgumentException("Hoist line endpoints must be valid.");
        if (double.IsNaN(targetUpperZ) || double.IsInfinity(targetUpperZ))
            throw new ArgumentOutOfRangeException(nameof(targetUpperZ), "Target hoist line upper elevation must be finite.");

        var upperPoint = lineStart.Z >= lineEnd.Z ? lineStart : lineEnd;
        var lowerPoint = lineStart.Z >= lineEnd.Z ? lineEnd : lineStart;
        var sourceLength = upperPoint.Z - lowerPoint.Z;
        if (MathUtils.IsZero(sourceLength))
            throw new InvalidOperationException("Hoist line must have a positive vertical span.");

        var translateToTargetZ = Transform.Translation(0.0, 0.0, targetUpperZ - upperPoint.Z);
        var translatedUpperPoint = new Point3d(upperPoint.X, upperPoint.Y, targetUpperZ);
        var translatedSheaveZ = lowerPoint.Z + lowerShiftZ;
        var targetLength = targetUpperZ - translatedSheaveZ;
        // Unlike ResolveHoistLine, an impossible height throws instead of falling back to a
        // translation.
        if (MathUtils.LessThanOrEqual(targetLength, 0.0))
            throw new InvalidOperationException("The requested cargo height does not leave the hook below the sheave.");

        return Transform.Scale(
            new Plane(translatedUpperPoint, Vector3d.XAxis, Vector3d.YAxis),
            1.0,
            1.0,
            targetLength / sourceLength) * translateToTargetZ;
    }

    private static Point3d Midpoint(Point3d a, Point3d b)
        => new(0.5 * (a.X + b.X), 0.5 * (a.Y + b.Y), 0.5 * (a.Z + b.Z));

    /// <summary>
    /// The result lies in (-π, π]; coincident points give 0.
    /// </summary>
    private static double CalculateXyDirectionAngleRadians(Point3d from, Point3d to)
        => Math.Atan2(to.Y - from.Y, to.X - from.X);
}
