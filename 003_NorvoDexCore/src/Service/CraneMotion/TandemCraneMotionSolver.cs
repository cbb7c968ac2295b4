/*
 * Plans a tandem lift, where two cranes carry one load, by turning a requested swing and luffing
 * change of the primary crane into a matched pair of angle deltas. Solve first lets the
 * single-crane solver bound the primary motion. It then passes that motion and the captured XY
 * hook offset to the fixed-angle or free-angle reach solver, which shortens the motion to the last
 * point the partner can follow and returns the partner's hook target. Inverse kinematics turns
 * that target into partner angles. Forward kinematics on both cranes then confirms the hook
 * spacing, and for fixed angle the heading, before the result is returned.
 */
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Service.CraneMotion.TandemHelper;
using NorvoDex.Core.Utils;
using Rhino.Geometry;
using System;
using System.Diagnostics;

namespace NorvoDex.Core.Service.CraneMotion
{
    public sealed class TandemCraneMotionSolver : ITandemCraneMotionSolver
    {
        /// <summary>
        /// Millimetre tolerance for the partner's inverse solve, the load-vector match and both
        /// final constraint checks.
        /// </summary>
        private const double ToleranceMm = 0.01;
        private readonly ISingleCraneMotionSolver _singleCraneSolver;

        public TandemCraneMotionSolver(ISingleCraneMotionSolver singleCraneMotionSolver)
        {
            // The single-crane solver is required, because Solve takes its primary answer as the
            // upper bound of the tandem move.
            _singleCraneSolver = singleCraneMotionSolver ?? throw new ArgumentNullException(nameof(singleCraneMotionSolver));
        }

        /// <summary>
        /// The returned primary motion can be shorter than requested, because it is cut at the
        /// partner's reach limit. Bad input, an unreachable partner target or a broken constraint
        /// all surface as exceptions rather than as a partial or null result.
        /// </summary>
        public CraneMotionSolution Solve(CraneMoveContext context, double swingDeltaRequested, double luffingDeltaRequested)
        {
            ValidateContext(context);
            // Only the Primary part of the single-crane answer is kept. Both reach solvers scale
            // it by a fraction between 0 and 1, so the tandem move stays within what the primary
            // alone was allowed.
            CraneAngleDelta requestedPrimaryMotion = _singleCraneSolver
                .Solve(context, swingDeltaRequested, luffingDeltaRequested)
                .Primary;
            // Computed after validation because it reads both captured hooks. It throws if the
            // hooks coincide in XY or disagree with the captured load vector.
            Vector3d initialHookOffset = GetInitialHookOffset(context);
            // Gives back the scaled primary motion and the partner hook position at the last
            // reachable point along that motion.
            TandemReachTarget reachTarget = FindLastReachableMotion(
                context,
                requestedPrimaryMotion,
                initialHookOffset);
            // Partner angles are derived from the target's bearing and XY distance from the
            // partner's swing base. This throws if that distance lies outside the partner's reach
            // band.
            CraneAngleDelta partnerMotion =
                CraneHookKinematics.CalculateMotionToReachHook(
                    context.PartnerCrane,
                    context.PartnerStartSwingDeg,
                    context.PartnerStartLuffingDeg,
                    reachTarget.PartnerHook,
                    ToleranceMm);
            // Rechecked by forward kinematics because the inverse step clamps the partner's
            // luffing to its limits, so the hook actually reached can differ from the target.
            EnsureHookConstraintIsPreserved(
                context,
                reachTarget.PrimaryMotion,
                partnerMotion,
                initialHookOffset);
            return CraneMotionSolution.ForTandem(reachTarget.PrimaryMotion, partnerMotion);
        }

        /// <summary>
        /// Dispatches on the move angle. Any value other than the two handled cases falls through
        /// to the exception below.
        /// </summary>
        private static TandemReachTarget FindLastReachableMotion(
            CraneMoveContext context,
            CraneAngleDelta permittedPrimaryMotion,
            Vector3d initialHookOffset)
        {
            switch (context.MoveAngle)
            {
                case RiggingMoveAngle.FixedAngle:
                    return FixedAngleTandemReachSolver.FindLastReachableMotion(
                        context,
                        permittedPrimaryMotion,
                        initialHookOffset);
                case RiggingMoveAngle.FreeAngle:
                    return FreeAngleTandemReachSolver.FindLastReachableMotion(
                        context,
                        permittedPrimaryMotion,
                        initialHookOffset);
            }

            throw new ArgumentOutOfRangeException(
                nameof(context.MoveAngle),
                context.MoveAngle,
                "Unsupported tandem move angle.");
        }

        /// <summary>
        /// Recomputes both hooks from the start angles plus the chosen deltas, so it tests the
        /// angles that will actually be applied, not the targets the reach solver proposed.
        /// </summary>
        private static void EnsureHookConstraintIsPreserved(
            CraneMoveContext context,
            CraneAngleDelta primaryMotion,
            CraneAngleDelta partnerMotion,
            Vector3d initialHookOffset)
        {
            Point3d primaryHook = CraneHookKinematics.CalculateHookPosition(
                context.PrimaryCrane,
                context.PrimaryStartSwingDeg,
                context.PrimaryStartLuffingDeg,
                context.PrimaryStartHook,
                primaryMotion);
            Point3d partnerHook = CraneHookKinematics.CalculateHookPosition(
                context.PartnerCrane,
                context.PartnerStartSwingDeg,
                context.PartnerStartLuffingDeg,
                context.PartnerStartHook,
                partnerMotion);
            // Z is dropped so that only plan spacing is compared, in the same way the initial
            // offset was built.
            Vector3d hookOffset = new Vector3d(
                partnerHook.X - primaryHook.X,
                partnerHook.Y - primaryHook.Y,
                0);

            // Spacing must match within ToleranceMm for both move angles.
            if (!MathUtils.Equals(
                hookOffset.Length,
                initialHookOffset.Length,
                ToleranceMm))
            {
                throw new InvalidOperationException("Tandem hook distance could not be preserved.");
            }

            // Fixed angle also requires each offset component to match, so a load that kept its
            // spacing but rotated still fails here.
            if (context.MoveAngle == RiggingMoveAngle.FixedAngle &&
                (!MathUtils.Equals(hookOffset.X, initialHookOffset.X, ToleranceMm) ||
                 !MathUtils.Equals(hookOffset.Y, initialHookOffset.Y, ToleranceMm)))
            {
                throw new InvalidOperationException("Fixed-angle tandem heading could not be preserved.");
            }
        }

        /// <summary>
        /// The offset points from the primary hook to the partner hook in XY. The fixed-angle path
        /// adds it to the primary hook, and the free-angle path uses its length as the spacing to
        /// hold.
        /// </summary>
        private static Vector3d GetInitialHookOffset(CraneMoveContext context)
        {
            Vector3d initialHookOffset = new Vector3d(
                context.PartnerStartHook.X - context.PrimaryStartHook.X,
                context.PartnerStartHook.Y - context.PrimaryStartHook.Y,
                0);

            // A zero offset gives no spacing to hold and no direction to keep, so coincident hooks
            // in plan are rejected.
            if (!initialHookOffset.IsValid || MathUtils.IsZero(initialHookOffset.Length))
            {
                throw new ArgumentException("Tandem hooks must have a non-zero XY separation.", nameof(context));
            }

            // Only the XY part of the load vector is compared, and Z is cleared on a local copy.
            // An invalid or zero load vector skips the check, leaving the hook positions alone to
            // define the offset.
            Vector3d requestedLoadVector = context.LoadVector;
            requestedLoadVector.Z = 0;
            if (requestedLoadVector.IsValid && !MathUtils.IsZero(requestedLoadVector.Length) &&
                (!MathUtils.Equals(requestedLoadVector.X, initialHookOffset.X, ToleranceMm) ||
                 !MathUtils.Equals(requestedLoadVector.Y, initialHookOffset.Y, ToleranceMm)))
            {
                throw new ArgumentException("Captured tandem load vector does not match the hook positions.", nameof(context));
            }

            return initialHookOffset;
        }

        /// <summary>
        /// Checks that both cranes are present, the captured hooks are valid and the start angles
        /// are finite. Crane geometry and reach limits are not checked here.
        /// </summary>
        private static void ValidateContext(CraneMoveContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (context.PrimaryCrane == null || context.PartnerCrane == null)
            {
                throw new ArgumentException("Both cranes are required for tandem motion.", nameof(context));
            }

            if (!context.PrimaryStartHook.IsValid || !context.PartnerStartHook.IsValid)
            {
                throw new ArgumentException("Both captured hook points must be valid.", nameof(context));
            }

            // Non-finite start angles would turn the hook positions and angle deltas computed from
            // them into NaN, so they are rejected up front.
            if (!MathUtils.IsFinite(context.PrimaryStartSwingDeg) ||
                !MathUtils.IsFinite(context.PartnerStartSwingDeg) ||
                !MathUtils.IsFinite(context.PrimaryStartLuffingDeg) ||
                !MathUtils.IsFinite(context.PartnerStartLuffingDeg))
            {
                throw new ArgumentException("Captured tandem crane state is invalid.", nameof(context));
            }
        }

        [Conditional("DEBUG")]
        private static void ValidateCraneConfiguration(
            CraneInfo primaryCrane,
            CraneInfo partnerCrane,
            string parameterName)
        {
            if (!primaryCrane.SwingBasePoint.IsValid || !partnerCrane.SwingBasePoint.IsValid)
            {
                throw new ArgumentException("Both crane swing base points must be valid.", parameterName);
            }

            if (!MathUtils.IsFinite(primaryCrane.JibLengthMm) ||
                !MathUtils.IsFinite(partnerCrane.JibLengthMm) ||
                primaryCrane.JibLengthMm <= 1e-06 ||
                partnerCrane.JibLengthMm <= 1e-06)
            {
                throw new ArgumentException("Both jib lengths must be positive.", parameterName);
            }

            if (!MathUtils.IsFinite(primaryCrane.HingeOffsetMm) ||
                !MathUtils.IsFinite(partnerCrane.HingeOffsetMm) ||
                !MathUtils.IsFinite(primaryCrane.HookRollRadiusMm) ||
                !MathUtils.IsFinite(partnerCrane.HookRollRadiusMm) ||
                !MathUtils.IsFinite(primaryCrane.MinDistanceInMm) ||
                !MathUtils.IsFinite(primaryCrane.MaxDistanceInMm) ||
                !MathUtils.IsFinite(partnerCrane.MinDistanceInMm) ||
                !MathUtils.IsFinite(partnerCrane.MaxDistanceInMm) ||
                !MathUtils.IsFinite(primaryCrane.MinLuffingDeg) ||
                !MathUtils.IsFinite(primaryCrane.MaxLuffingDeg) ||
                !MathUtils.IsFinite(partnerCrane.MinLuffingDeg) ||
                !MathUtils.IsFinite(partnerCrane.MaxLuffingDeg) ||
                primaryCrane.MinLuffingDeg > primaryCrane.MaxLuffingDeg ||
                partnerCrane.MinLuffingDeg > partnerCrane.MaxLuffingDeg ||
                primaryCrane.MinDistanceInMm < 1e-06 ||
                primaryCrane.MinDistanceInMm > primaryCrane.MaxDistanceInMm ||
                partnerCrane.MinDistanceInMm < 1e-06 ||
                partnerCrane.MinDistanceInMm > partnerCrane.MaxDistanceInMm)
            {
                throw new ArgumentException("Tandem crane geometry is invalid.", parameterName);
            }
        }
    }
}
