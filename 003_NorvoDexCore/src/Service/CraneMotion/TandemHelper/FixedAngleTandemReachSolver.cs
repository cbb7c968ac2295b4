/*
 * Finds how far a primary crane can move along its permitted motion while the partner holds the
 * load at an unchanged XY offset from the primary hook, so both spacing and heading stay fixed.
 * The path is the primary motion scaled by a fraction from 0 to 1. At each fraction the partner
 * hook is the primary hook plus the offset, and it counts as reachable when its distance from the
 * partner's swing base lies in the partner's reach band. Fractions are sampled evenly up to the
 * first unreachable sample, then bisected between it and the last good sample. The result is the
 * primary motion scaled to that fraction, paired with the partner hook there.
 */
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Utils;
using Rhino.Geometry;
using System;

namespace NorvoDex.Core.Service.CraneMotion.TandemHelper
{
    internal static class FixedAngleTandemReachSolver
    {
        /// <summary>
        /// Looser tolerance used only for the start-point check. Samples along the path use the
        /// band's tighter default.
        /// </summary>
        private const double ToleranceMm = 0.01;
        private const double HighResolutionAngleThresholdDeg = 64.0;
        /// <summary>
        /// Larger moves get more samples, which narrows each step and so the stretch of path a step
        /// could jump over.
        /// </summary>
        private const int DefaultPathSampleCount = 64;
        private const int HighResolutionPathSampleCount = 96;
        /// <summary>
        /// Sixteen halvings shrink the bracket to 1/65536 of one sample step, which is about 2.4e-7
        /// of the full motion with 64 samples.
        /// </summary>
        private const int BoundaryRefinementIterations = 16;

        public static TandemReachTarget FindLastReachableMotion(
            CraneMoveContext context,
            CraneAngleDelta permittedPrimaryMotion,
            Vector3d initialHookOffset)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (context.PrimaryCrane == null || context.PartnerCrane == null)
            {
                throw new ArgumentException("Both cranes are required to limit tandem reach.", nameof(context));
            }

            CraneInfo partner = context.PartnerCrane;
            PartnerReachBand partnerReachBand = new PartnerReachBand(
                partner.MinDistanceInMm,
                partner.MaxDistanceInMm);
            FixedAngleTandemPath path = new FixedAngleTandemPath(
                context,
                permittedPrimaryMotion,
                initialHookOffset);

            // Fraction 0 recomputes the primary hook from its start angles. The start check
            // therefore tests that hook plus the offset, not the captured partner hook.
            ReachPathPoint initialPoint = path.PointAt(0);
            if (!partnerReachBand.ContainsSquared(initialPoint.PartnerRadiusSquared, ToleranceMm))
            {
                throw new ArgumentException(
                    "Partner crane starts outside its configured reach band.",
                    nameof(context));
            }

            int sampleCount = CalculatePathSampleCount(permittedPrimaryMotion);
            ReachPathPoint lastReachablePoint = initialPoint;
            // The loop stops at the first unreachable sample, so the motion does not continue past
            // a stretch the partner cannot follow, even if later samples are back in reach. If
            // every sample passes, the full motion at fraction 1 is kept.
            for (int sampleIndex = 1; sampleIndex <= sampleCount; sampleIndex++)
            {
                // Example: with 64 samples, sample index 16 is fraction 0.25.
                double motionFraction = (double)sampleIndex / sampleCount;
                ReachPathPoint point = path.PointAt(motionFraction);
                if (!partnerReachBand.ContainsSquared(point.PartnerRadiusSquared))
                {
                    lastReachablePoint = RefineLastReachablePoint(
                        path,
                        partnerReachBand,
                        lastReachablePoint,
                        point);
                    break;
                }

                lastReachablePoint = point;
            }

            return CreateTarget(permittedPrimaryMotion, lastReachablePoint);
        }

        /// <summary>
        /// Uses the sum of the absolute deltas. Swing 50° and luffing -20° give 70°, which is above
        /// 64°, so 96 samples are taken. Swing 40° and luffing 10° give 50°, so 64 samples are
        /// taken.
        /// </summary>
        internal static int CalculatePathSampleCount(CraneAngleDelta motion)
        {
            return Math.Abs(motion.SwingDelta) + Math.Abs(motion.LuffingDelta)
                > HighResolutionAngleThresholdDeg
                    ? HighResolutionPathSampleCount
                    : DefaultPathSampleCount;
        }

        /// <summary>
        /// Each step evaluates the midpoint fraction and replaces whichever end matches its band
        /// result. reachablePoint thus only ever takes a passing candidate, and the returned point
        /// lies just before the boundary.
        /// </summary>
        private static ReachPathPoint RefineLastReachablePoint(
            FixedAngleTandemPath path,
            PartnerReachBand partnerReachBand,
            ReachPathPoint reachablePoint,
            ReachPathPoint unreachablePoint)
        {
            for (int iterationIndex = 0; iterationIndex < BoundaryRefinementIterations; iterationIndex++)
            {
                double candidateFraction = 0.5 * (
                    reachablePoint.MotionFraction + unreachablePoint.MotionFraction);
                ReachPathPoint candidate = path.PointAt(candidateFraction);
                if (partnerReachBand.ContainsSquared(candidate.PartnerRadiusSquared))
                {
                    reachablePoint = candidate;
                }
                else
                {
                    unreachablePoint = candidate;
                }
            }

            return reachablePoint;
        }

        /// <summary>
        /// Scales the permitted motion by the point's own fraction, so the primary angles match the
        /// hook position used to build the partner target.
        /// </summary>
        private static TandemReachTarget CreateTarget(
            CraneAngleDelta permittedPrimaryMotion,
            ReachPathPoint point)
        {
            return new TandemReachTarget(
                ScaleMotion(permittedPrimaryMotion, point.MotionFraction),
                point.PartnerHook);
        }

        private static CraneAngleDelta ScaleMotion(CraneAngleDelta motion, double fraction)
        {
            return new CraneAngleDelta(motion.SwingDelta * fraction, motion.LuffingDelta * fraction);
        }

        private static double DistanceSquaredXy(Point3d first, Point3d second)
        {
            double deltaX = first.X - second.X;
            double deltaY = first.Y - second.Y;
            return deltaX * deltaX + deltaY * deltaY;
        }

        /// <summary>
        /// Stores only the path inputs and no progress, so PointAt can evaluate any fraction in any
        /// order, as the sampling loop and the bisection both need.
        /// </summary>
        private readonly struct FixedAngleTandemPath
        {
            private readonly CraneMoveContext _context;
            private readonly CraneAngleDelta _permittedPrimaryMotion;
            private readonly Vector3d _initialHookOffset;

            public FixedAngleTandemPath(
                CraneMoveContext context,
                CraneAngleDelta permittedPrimaryMotion,
                Vector3d initialHookOffset)
            {
                _context = context;
                _permittedPrimaryMotion = permittedPrimaryMotion;
                _initialHookOffset = initialHookOffset;
            }

            public ReachPathPoint PointAt(double motionFraction)
            {
                CraneAngleDelta primaryMotion = ScaleMotion(
                    _permittedPrimaryMotion,
                    motionFraction);
                Point3d primaryHook = CraneHookKinematics.CalculateHookPosition(
                    _context.PrimaryCrane,
                    _context.PrimaryStartSwingDeg,
                    _context.PrimaryStartLuffingDeg,
                    _context.PrimaryStartHook,
                    primaryMotion);
                // Adding the unchanged offset is what keeps spacing and heading fixed along the
                // whole path.
                Point3d partnerHook = primaryHook + _initialHookOffset;
                // The squared XY radius is stored, and the band test takes the square root itself.
                double partnerRadiusSquared = DistanceSquaredXy(
                    partnerHook,
                    _context.PartnerCrane.SwingBasePoint);
                return new ReachPathPoint(motionFraction, partnerHook, partnerRadiusSquared);
            }
        }

        private readonly struct ReachPathPoint
        {
            public ReachPathPoint(double motionFraction, Point3d partnerHook, double partnerRadiusSquared)
            {
                MotionFraction = motionFraction;
                PartnerHook = partnerHook;
                PartnerRadiusSquared = partnerRadiusSquared;
            }

            public double MotionFraction { get; }
            public Point3d PartnerHook { get; }
            public double PartnerRadiusSquared { get; }
        }

        private readonly struct PartnerReachBand
        {
            public PartnerReachBand(double minimumRadius, double maximumRadius)
            {
                MinimumRadius = minimumRadius;
                MaximumRadius = maximumRadius;
            }

            private double MinimumRadius { get; }
            private double MaximumRadius { get; }

            /// <summary>
            /// A non-finite or negative input fails outright. Otherwise the square root is compared
            /// with both limits within the given tolerance.
            /// </summary>
            public bool ContainsSquared(double radiusSquared, double toleranceMm = 1e-06)
            {
                if (!MathUtils.IsFinite(radiusSquared) || radiusSquared < 0)
                {
                    return false;
                }

                double radius = Math.Sqrt(radiusSquared);
                return MathUtils.GreaterThanOrEqual(radius, MinimumRadius, toleranceMm) &&
                       MathUtils.LessThanOrEqual(radius, MaximumRadius, toleranceMm);
            }
        }
    }
}
