/*
 * Turns a requested change in crane swing and luffing angles into per-object rigid transforms and
 * a predicted hook end point. Build computes the normalized result angles and reach, then builds a
 * swing rotation about the swing base point. When luffing changes, it adds a luff rotation about a
 * horizontal axis perpendicular to the swung jib. The upper body gets only the swing, while the
 * jib gets swing followed by luff. If no luffing axis can be found, the result is a failure that
 * still carries the computed angles.
 */
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Service;
using NorvoDex.Core.Utils;
using NorvoDex.Rhino.Utils.CraneUtils;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace NorvoDex.Rhino.Service.CraneMotion;

internal static class CraneMotionBuilder
{
    public static CraneMotionBuildResult Build(
        RhinoDoc doc,
        CraneInfo crane,
        CraneAngleDelta delta,
        double startSwingDeg,
        double startLuffingDeg,
        Point3d startHook)
    {
        // Reach is computed from the raw sum startLuffingDeg + LuffingDelta, not from the
        // normalized LuffingDeg stored beside it.
        var resultAngles = new CraneAngles
        {
            SwingDeg = MathUtils.NormalizeAngleDegrees(startSwingDeg + delta.SwingDelta),
            LuffingDeg = MathUtils.NormalizeAngleDegrees(startLuffingDeg + delta.LuffingDelta),
            DistanceMm = CraneReachCalculator.RangeAt(crane.HingeOffsetMm, crane.JibLengthMm, startLuffingDeg + delta.LuffingDelta, crane.HookRollRadiusMm)
        };

        // This is identity when the swing delta is zero or the swing base point is unset, so the
        // upper body then gets no motion.
        var swingTransform = BuildSwingTransform(crane, delta.SwingDelta);
        // Keep upper body swing and jib luffing independent so only the selected part moves.
        var resultingJibTransform = swingTransform;
        // A zero luffing delta skips the axis lookup entirely, so a crane without a valid luffing
        // axis can still swing.
        if (!MathUtils.IsZero(delta.LuffingDelta))
        {
            if (!TryBuildLuffTransform(doc, crane, swingTransform, delta.LuffingDelta, out var luffTransform))
                return CraneMotionBuildResult.Failed($"Crane '{crane.Id}' has no valid luffing axis.", resultAngles);

            // Rhino applies the right operand first, so the jib is swung and then luffed about the
            // already-swung axis and base point.
            resultingJibTransform = luffTransform * swingTransform;
        }

        var motions = new List<ObjectMotion>();
        // Identity transforms and null parts are left out, so an empty motions list means nothing
        // moves.
        if (crane.UpperBody is not null && !swingTransform.IsIdentity)
            motions.Add(new ObjectMotion(crane.UpperBody.ObjectId, swingTransform));

        if (crane.Jib is not null && !resultingJibTransform.IsIdentity)
            motions.Add(new ObjectMotion(crane.Jib.ObjectId, resultingJibTransform));

        // An invalid start hook, such as Point3d.Unset, gives a null hook state while the build
        // still succeeds.
        var hookState = startHook.IsValid
            ? new CraneHookState
            {
                CraneId = crane.Id,
                HookStart = startHook,
                HookEnd = ResolveEndHookPoint(crane, startHook, startSwingDeg, resultingJibTransform, delta.SwingDelta),
                SwingDeltaDeg = delta.SwingDelta
            }
            : null;

        return CraneMotionBuildResult.Succeeded(motions, hookState, resultAngles);
    }

    /// <summary>
    /// The hook sits rollRadius out from the roller center along the swing direction. For example,
    /// with radius 500, start swing 0 and hook (10000,0,z), the center is (9500,0,z). The center
    /// moves with the jib, and the hook is then placed 500 out along the end swing angle.
    /// </summary>
    private static Point3d ResolveEndHookPoint(
        CraneInfo crane,
        Point3d startHook,
        double startSwingDeg,
        Transform jibTransform,
        double swingDelta)
    {
        var rollRadius = crane.HookRollRadiusMm;
        var startSwingRad = MathUtils.AngleToRadians(startSwingDeg);

        // Keep both swing and luffing peripheral motion attached to the hook roller center.
        var startCenter = new Point3d(
            startHook.X - rollRadius * Math.Cos(startSwingRad),
            startHook.Y - rollRadius * Math.Sin(startSwingRad),
            startHook.Z);

        startCenter.Transform(jibTransform);

        var endSwingRad = MathUtils.AngleToRadians(startSwingDeg + swingDelta);
        return new Point3d(
            startCenter.X + rollRadius * Math.Cos(endSwingRad),
            startCenter.Y + rollRadius * Math.Sin(endSwingRad),
            startCenter.Z);
    }

    /// <summary>
    /// Rotates about the vertical Z axis through SwingBasePoint, after converting degrees to
    /// radians.
    /// </summary>
    private static Transform BuildSwingTransform(CraneInfo crane, double deltaDeg)
    {
        if (MathUtils.IsZero(deltaDeg) || crane.SwingBasePoint == Point3d.Unset)
            return Transform.Identity;

        return Transform.Rotation(
            RhinoMath.ToRadians(deltaDeg),
            Vector3d.ZAxis,
            crane.SwingBasePoint);
    }

    /// <summary>
    /// Returns true with identity for a zero delta. Returns false when the jib direction, its
    /// horizontal part, the axis or the base point is unavailable.
    /// </summary>
    private static bool TryBuildLuffTransform(RhinoDoc doc, CraneInfo crane, Transform swingTransform, double deltaDeg, out Transform luffTransform)
    {
        luffTransform = Transform.Identity;
        if (MathUtils.IsZero(deltaDeg))
            return true;

        if (!CraneUtils.TryGetJibDirection(doc, crane, out var jibDirection))
            return false;

        // The direction is swung first and flattened to XY to keep the luff axis horizontal. A
        // purely vertical direction fails Unitize.
        jibDirection.Transform(swingTransform);
        jibDirection.Z = 0.0;
        if (!jibDirection.Unitize())
            return false;

        // Jib × Z is horizontal and perpendicular to the jib. For a jib along +X it gives −Y, so a
        // positive delta tilts the tip upward.
        var axis = Vector3d.CrossProduct(jibDirection, Vector3d.ZAxis);
        if (!axis.Unitize())
            return false;

        var basePoint = CraneUtils.GetLuffingBasePoint(doc, crane.Jib!.ObjectId);
        if (!basePoint.IsValid)
            return false;

        // The base point is swung with the same transform so it matches the swung direction.
        basePoint.Transform(swingTransform);

        luffTransform = Transform.Rotation(
            RhinoMath.ToRadians(deltaDeg),
            axis,
            basePoint);

        return true;
    }
}
