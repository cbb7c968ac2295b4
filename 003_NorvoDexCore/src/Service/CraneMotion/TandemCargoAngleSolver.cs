/*
 * Rotates a load carried by two cranes about the plan midpoint of their hooks by a requested
 * heading change. It computes where each hook must go, asks CraneHookKinematics for the swing and
 * luffing change each crane needs, then recomputes the hook positions from those changes. It
 * checks the results against the targets, the original hook spacing and the original midpoint. Any
 * failed check throws InvalidOperationException, so a returned solution has passed all of them
 * within tolerance; only X and Y are rotated, and hook heights come from the start hooks.
 */
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Service.CraneMotion.TandemHelper;
using NorvoDex.Core.Utils;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.CraneMotion
{
    public sealed class TandemCargoAngleSolver : ITandemCargoAngleSolver
    {
        public TandemCargoAngleSolution Solve(
            CraneMoveContext context,
            double headingDeltaDeg,
            double tolerance = 1e-6)
        {
            ValidateContext(context, headingDeltaDeg);

            // The heading delta is normalized before use, and the normalized value is the one
            // reported in the solution.
            double requestedDeltaDeg = MathUtils.NormalizeAngleDegrees(headingDeltaDeg);
            // Rotating both hooks by the same angle about their midpoint keeps both the distance
            // between them and the midpoint itself, which ValidateLoadVector later relies on.
            var pivotPoint = Midpoint(context.PrimaryStartHook, context.PartnerStartHook);
            var primaryTargetHook = CalculateHookTarget(
                context.PrimaryStartHook,
                pivotPoint,
                requestedDeltaDeg);
            var partnerTargetHook = CalculateHookTarget(
                context.PartnerStartHook,
                pivotPoint,
                requestedDeltaDeg);

            // Each crane is solved on its own from its captured start angles; the two are coupled
            // only through the shared pivot and angle.
            CraneAngleDelta primaryDelta = CraneHookKinematics.CalculateMotionToReachHook(
                context.PrimaryCrane,
                context.PrimaryStartSwingDeg,
                context.PrimaryStartLuffingDeg,
                primaryTargetHook,
                tolerance);

            CraneAngleDelta partnerDelta = CraneHookKinematics.CalculateMotionToReachHook(
                context.PartnerCrane,
                context.PartnerStartSwingDeg,
                context.PartnerStartLuffingDeg,
                partnerTargetHook,
                tolerance);

            // Hook positions are recomputed from the deltas rather than taken from the targets, so
            // a crane that cannot reach its target is caught by the checks below.
            Point3d resolvedPrimaryHook = CraneHookKinematics.CalculateHookPosition(
                context.PrimaryCrane,
                context.PrimaryStartSwingDeg,
                context.PrimaryStartLuffingDeg,
                context.PrimaryStartHook,
                primaryDelta);

            Point3d resolvedPartnerHook = CraneHookKinematics.CalculateHookPosition(
                context.PartnerCrane,
                context.PartnerStartSwingDeg,
                context.PartnerStartLuffingDeg,
                context.PartnerStartHook,
                partnerDelta);

            // The primary crane is checked before the partner, so when both miss, the error names
            // the primary.
            ValidateTargetHook(
                resolvedPrimaryHook,
                primaryTargetHook,
                context.PrimaryCrane.Id,
                tolerance);

            ValidateTargetHook(
                resolvedPartnerHook,
                partnerTargetHook,
                context.PartnerCrane.Id,
                tolerance);

            // Checks the resolved hooks as a pair, in addition to each hook against its own target
            // above.
            ValidateLoadVector(
                context.PrimaryStartHook,
                context.PartnerStartHook,
                resolvedPrimaryHook,
                resolvedPartnerHook,
                pivotPoint,
                tolerance);

            return new TandemCargoAngleSolution(
                primaryDelta,
                partnerDelta,
                primaryTargetHook,
                partnerTargetHook,
                pivotPoint,
                requestedDeltaDeg);
        }

        /// <summary>
        /// Rejects null or non-finite inputs and coincident hooks before any geometry runs.
        /// </summary>
        private static void ValidateContext(
            CraneMoveContext context,
            double headingDeltaDeg)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));

            if (!MathUtils.IsFinite(headingDeltaDeg))
                throw new ArgumentOutOfRangeException(nameof(headingDeltaDeg), "Cargo heading delta must be finite.");

            if (context.PrimaryCrane == null || context.PartnerCrane == null)
                throw new ArgumentException("Both cranes are required for a tandem cargo-angle update.", nameof(context));

            if (!context.PrimaryStartHook.IsValid || !context.PartnerStartHook.IsValid)
                throw new ArgumentException("Both tandem hook points must be valid.", nameof(context));

            if (!MathUtils.IsFinite(context.PrimaryStartSwingDeg)
                || !MathUtils.IsFinite(context.PrimaryStartLuffingDeg)
                || !MathUtils.IsFinite(context.PartnerStartSwingDeg)
                || !MathUtils.IsFinite(context.PartnerStartLuffingDeg))
            {
                throw new ArgumentException("Captured tandem crane angles must be finite.", nameof(context));
            }

            // Hooks that coincide in plan make the pivot equal to each hook, so a rotation would
            // not move them. This check uses a fixed 1e-6 rather than the caller's tolerance.
            if (MathUtils.LessThanOrEqual(
                MathUtils.DistanceXy(context.PrimaryStartHook, context.PartnerStartHook),
                0.0,
                tolerance: 1e-6))
            {
                throw new ArgumentException("Tandem hooks must have a non-zero XY separation.", nameof(context));
            }
        }

        private static Point3d Midpoint(Point3d a, Point3d b)
        {
            return new Point3d(0.5 * (a.X + b.X), 0.5 * (a.Y + b.Y), 0.5 * (a.Z + b.Z));
        }

        /// <summary>
        /// Rotates the hook's plan offset from the pivot by the angle and keeps its height. For
        /// example, with the pivot at (0,0), a hook at (10,0,5) and 90 degrees, the result is
        /// (0,10,5).
        /// </summary>
        private static Point3d CalculateHookTarget(Point3d currentHook, Point3d pivotPoint, double angleDeg)
        {
            double angleRad = MathUtils.AngleToRadians(angleDeg);
            double cos = Math.Cos(angleRad);
            double sin = Math.Sin(angleRad);

            double dx = currentHook.X - pivotPoint.X;
            double dy = currentHook.Y - pivotPoint.Y;

            return new Point3d(
                pivotPoint.X + dx * cos - dy * sin,
                pivotPoint.Y + dx * sin + dy * cos,
                currentHook.Z);
        }

        private static void ValidateTargetHook(
            Point3d resolvedHook,
            Point3d targetHook,
            int craneId,
            double tolerance)
        {
            // Only X and Y are compared, because targets keep the start height while the
            // kinematics may produce a different Z.
            bool success =
                MathUtils.Equals(resolvedHook.X, targetHook.X, tolerance)
                && MathUtils.Equals(resolvedHook.Y, targetHook.Y, tolerance);

            if (!success)
                throw new InvalidOperationException($"Crane {craneId} could not reach its cargo-angle targetHook.");
        }

        private static void ValidateLoadVector(
            Point3d primaryStart,
            Point3d partnerStart,
            Point3d primaryEnd,
            Point3d partnerEnd,
            Point3d expectedPivot,
            double tolerance)
        {
            // Both spacings are measured in plan only, matching the plan-only rotation.
            double beforeDistance = MathUtils.DistanceXy(primaryStart, partnerStart);
            double afterDistance = MathUtils.DistanceXy(primaryEnd, partnerEnd);
            var endPivot = Midpoint(primaryEnd, partnerEnd);

            if (!MathUtils.Equals(beforeDistance, afterDistance, tolerance))
            {
                throw new InvalidOperationException(
                    "Tandem hook distance could not be preserved while applying cargo angle.");
            }

            // The midpoint must not drift; otherwise the cargo would translate as well as rotate.
            if (!MathUtils.Equals(expectedPivot.X, endPivot.X, tolerance)
                || !MathUtils.Equals(expectedPivot.Y, endPivot.Y, tolerance))
            {
                throw new InvalidOperationException(
                    "Tandem hook midpoint could not be preserved while applying cargo angle.");
            }
        }
    }
}
