/*
 * Finds how far a primary crane can move along its permitted motion while the partner keeps the
 * original hook spacing but lets the load's heading turn. At each fraction of the scaled primary
 * motion, the partner hook is placed at the original spacing from the primary hook, on the line
 * toward where the partner hook started. If that spot falls outside the partner's reach band, the
 * hook moves to the nearest point where the spacing circle meets the band's inner or outer edge. A
 * fraction with no such point is unreachable. Even sampling and then bisection find the last
 * fraction with a valid partner hook, and that fraction's primary motion and partner hook form the
 * result.
 */
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Utils;
using Rhino.Geometry;
using System;

namespace NorvoDex.Core.Service.CraneMotion.TandemHelper
{
    internal static class FreeAngleTandemReachSolver
    {
        /// <summary>
        /// Used for the start-radius check and the circle-intersection bounds. The per-sample band
        /// test in TryFindPartnerHook uses the band's tighter default.
        /// </summary>
        private const double ToleranceMm = 0.01;
        private const double HighResolutionAngleThresholdDeg = 64.0;
        private const int DefaultPathSampleCount = 64;
        private const int HighResolutionPathSampleCount = 96;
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

            // A zero or non-finite spacing leaves no circle on which to place the partner hook, so
            // it is rejected here.
            double initialHookSpacing = initialHookOffset.Length;
            if (!MathUtils.IsFinite(initialHookSpacing) || MathUtils.IsZero(initialHookSpacing))
            {
                throw new ArgumentException(
                    "Tandem hooks must have a non-zero XY separation.",
                    nameof(initialHookOffset));
            }

            PartnerReachBand partnerReachBand = new PartnerReachBand(
                context.PartnerCrane.MinDistanceInMm,
                context.PartnerCrane.MaxDistanceInMm);

            // Unlike the fixed-angle solver, the start is judged from the captured partner hook
            // rather than from a point recomputed along the path.
            double startPartnerRadius = MathUtils.DistanceXy(
                context.PartnerStartHook,
                context.PartnerCrane.SwingBasePoint);
            if (!partnerReachBand.Contains(startPartnerRadius, ToleranceMm))
            {
                throw new ArgumentException(
                    "Partner crane starts outside its configured reach band.",
                    nameof(context));
            }

            FreeAngleTandemPath path = new FreeAngleTandemPath(
                context,
                permittedPrimaryMotion,
                initialHookOffset,
                initialHookSpacing,
                partnerReachBand);

            // Fraction 0 seeds the search as the last reachable point.
            ReachPathPoint initialPoint = path.PointAt(0);
            int sampleCount = CalculatePathSampleCount(permittedPrimaryMotion);
            ReachPathPoint lastReachablePoint = initialPoint;
            // Same scheme as the fixed-angle path: stop at the first sample with no partner hook,
            // bisect back toward the previous sample, or end at fraction 1 if every sample
            // succeeds.
            for (int sampleIndex = 1; sampleIndex <= sampleCount; sampleIndex++)
            {
                double motionFraction = (double)sampleIndex / sampleCount;
                ReachPathPoint point = path.PointAt(motionFraction);
                if (!point.IsReachable)
                {
                    lastReachablePoint = RefineLastReachablePoint(
                        path,
                        lastReachablePoint,
                        point);
                    break;
                }

                lastReachablePoint = point;
            }

            // The primary motion is scaled to the same fraction that produced the partner hook, so
            // the two stay consistent.
            return new TandemReachTarget(
                ScaleMotion(permittedPrimaryMotion, lastReachablePoint.MotionFraction),
                lastReachablePoint.PartnerHook);
        }

        internal static int CalculatePathSampleCount(CraneAngleDelta motion)
        {
            return Math.Abs(motion.SwingDelta) + Math.Abs(motion.LuffingDelta)
                > HighResolutionAngleThresholdDeg
                    ? HighResolutionPathSampleCount
                    : DefaultPathSampleCount;
        }

        /// <summary>
        /// Same 16-step bisection as the fixed-angle solver, but here the test is whether a partner
        /// hook could be placed at all at the candidate fraction.
        /// </summary>
        private static ReachPathPoint RefineLastReachablePoint(
            FreeAngleTandemPath path,
            ReachPathPoint reachablePoint,
            ReachPathPoint unreachablePoint)
        {
            for (int iterationIndex = 0; iterationIndex < BoundaryRefinementIterations; iterationIndex++)
            {
                double candidateFraction = 0.5 * (
                    reachablePoint.MotionFraction + unreachablePoint.MotionFraction);
                ReachPathPoint candidate = path.PointAt(candidateFraction);
                if (candidate.IsReachable)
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

        private static CraneAngleDelta ScaleMotion(CraneAngleDelta motion, double fraction)
        {
            return new CraneAngleDelta(motion.SwingDelta * fraction, motion.LuffingDelta * fraction);
        }

        /// <summary>
        /// The partner hook always lies on a circle of radius initialHookSpacing around the primary
        /// hook. The preferred point is where the line from the primary hook toward the partner's
        /// start hook meets that circle, which is the circle point nearest the start hook.
        /// </summary>
        private static bool TryFindPartnerHook(
            Point3d partnerSwingBase,
            Point3d partnerStartHook,
            Point3d primaryHook,
            Vector3d initialHookOffset,
            double initialHookSpacing,
            PartnerReachBand partnerReachBand,
            out Point3d partnerHook)
        {
            Vector3d preferredHookDirection = new Vector3d(
                partnerStartHook.X - primaryHook.X,
                partnerStartHook.Y - primaryHook.Y,
                0);
            // This fails when the primary hook sits on the partner start in XY, and the captured
            // offset direction is used instead. Example: offset (3000, 4000) normalizes to (0.6,
            // 0.8).
            if (!TryNormalizeXy(ref preferredHookDirection))
            {
                preferredHookDirection = initialHookOffset;
                preferredHookDirection.Z = 0;
                if (!TryNormalizeXy(ref preferredHookDirection))
                {
                    // Reached only when the captured offset is also zero or invalid, a case
                    // FindLastReachableMotion rejects before building the path.
                    partnerHook = Point3d.Unset;
                    return false;
                }
            }

            // The partner hook keeps its start height.
            Point3d preferredPartnerHook = new Point3d(
                primaryHook.X + preferredHookDirection.X * initialHookSpacing,
                primaryHook.Y + preferredHookDirection.Y * initialHookSpacing,
                partnerStartHook.Z);
            double preferredRadius = MathUtils.DistanceXy(
                preferredPartnerHook,
                partnerSwingBase);
            if (partnerReachBand.Contains(preferredRadius))
            {
                partnerHook = preferredPartnerHook;
                return true;
            }

            // An out-of-band radius snaps to the edge it crossed: below the minimum it takes the
            // minimum circle, and in any other case the maximum circle.
            double partnerRadius = preferredRadius < partnerReachBand.MinimumRadius
                ? partnerReachBand.MinimumRadius
                : partnerReachBand.MaximumRadius;
            // The spacing circle around the primary hook is intersected with that edge circle, and
            // the crossing nearest the partner's start hook is taken. If there is no crossing,
            // this fraction is unreachable.
            return TryFindClosestCircleIntersection(
                primaryHook,
                initialHookSpacing,
                partnerSwingBase,
                partnerRadius,
                partnerStartHook,
                out partnerHook);
        }

        /// <summary>
        /// Returns the crossing of two XY circles that lies nearest preferredPoint, using
        /// preferredPoint's Z. It returns false when the circles are too far apart or one lies
        /// inside the other.
        /// </summary>
        private static bool TryFindClosestCircleIntersection(
            Point3d loadCircleCenter,
            double loadCircleRadius,
            Point3d reachCircleCenter,
            double reachCircleRadius,
            Point3d preferredPoint,
            out Point3d intersection)
        {
            // This is the 2D version of the circle-circle intersection method
            // https://mathworld.wolfram.com/Circle-CircleIntersection.html

            double loaddeltaX = reachCircleCenter.X - loadCircleCenter.X;
            double loaddeltaY = reachCircleCenter.Y - loadCircleCenter.Y;
            // distance is measured between the circle centres, and the offsets along the centre
            // line are taken from the load circle's centre.
            double distance = Math.Sqrt(loaddeltaX * loaddeltaX + loaddeltaY * loaddeltaY);
            // Concentric circles, which happen when the primary hook stands on the partner's swing
            // base, give no centre-line direction, so this throws instead of returning false.
            if (MathUtils.IsZero(distance))
            {
                throw new InvalidOperationException("Crane position is not valid!");
            }

            double radiiSum = loadCircleRadius + reachCircleRadius;
            double radiiDifference = Math.Abs(loadCircleRadius - reachCircleRadius);
            // Example: radii 5 and 5 with centres 11 apart exceed the sum of 10 and fail. Radii 5
            // and 3 with centres 0.5 apart fall below the difference of 2 and fail.
            if ((MathUtils.GreaterThan(distance, radiiSum, ToleranceMm)) ||
                MathUtils.LessThan(distance, radiiDifference, ToleranceMm))
            {
                intersection = Point3d.Unset;
                return false;
            }

            // xCenterOffset is the distance from the load centre along the centre line to the
            // chord. For radii 5 and 5 with centres (0,0) and (8,0), it is (25 - 25 + 64) / 16 =
            // 4.
            double xCenterOffset = (loadCircleRadius * loadCircleRadius
                - reachCircleRadius * reachCircleRadius + distance * distance) / (2 * distance);
            // In that example the half chord squared is 25 - 16 = 9, so the half chord is 3.
            double halfChordSquared = loadCircleRadius * loadCircleRadius
                - xCenterOffset * xCenterOffset;
            // Slightly negative values from rounding near tangency pass through and are clamped to
            // a single touching point. Anything below -1e-4 counts as no crossing.
            if (halfChordSquared < -1e-4)
            {
                intersection = Point3d.Unset;
                return false;
            }

            double halfChord = Math.Sqrt(Math.Max(0.0, halfChordSquared));
            double directionX = loaddeltaX / distance;
            double directionY = loaddeltaY / distance;
            double chordCenterX = loadCircleCenter.X + xCenterOffset * directionX;
            double chordCenterY = loadCircleCenter.Y + xCenterOffset * directionY;

            // The two crossings lie on either side of the centre line, offset perpendicular to it
            // by the half chord. In the example they are (4, 3) and (4, -3).
            Point3d firstIntersection = new Point3d(
                chordCenterX - halfChord * directionY,
                chordCenterY + halfChord * directionX,
                preferredPoint.Z);
            Point3d secondIntersection = new Point3d(
                chordCenterX + halfChord * directionY,
                chordCenterY - halfChord * directionX,
                preferredPoint.Z);
            // Ties go to the first crossing.
            intersection = DistanceSquaredXy(firstIntersection, preferredPoint)
                <= DistanceSquaredXy(secondIntersection, preferredPoint)
                    ? firstIntersection
                    : secondIntersection;
            return true;
        }

        private static double DistanceSquaredXy(Point3d first, Point3d second)
        {
            double deltaX = first.X - second.X;
            double deltaY = first.Y - second.Y;
            return deltaX * deltaX + deltaY * deltaY;
        }

        /// <summary>
        /// Normalizes in XY only and sets Z to zero. Invalid, non-finite or zero-length input
        /// leaves the vector unchanged and returns false.
        /// </summary>
        private static bool TryNormalizeXy(ref Vector3d vector)
        {
            if (!vector.IsValid || !MathUtils.IsFinite(vector.X) || !MathUtils.IsFinite(vector.Y))
            {
                return false;
            }

            double length = Math.Sqrt(vector.X * vector.X + vector.Y * vector.Y);
            if (!MathUtils.IsFinite(length) || MathUtils.IsZero(length))
            {
                return false;
            }

            vector = new Vector3d(vector.X / length, vector.Y / length, 0);
            return true;
        }

        /// <summary>
        /// Holds the path inputs, including the precomputed spacing and band, so PointAt can
        /// evaluate any fraction independently for both sampling and bisection.
        /// </summary>
        private readonly struct FreeAngleTandemPath
        {
            private readonly CraneMoveContext _context;
            private readonly CraneAngleDelta _permittedPrimaryMotion;
            private readonly Vector3d _initialHookOffset;
            private readonly double _initialHookSpacing;
            private readonly PartnerReachBand _partnerReachBand;

            public FreeAngleTandemPath(
                CraneMoveContext context,
                CraneAngleDelta permittedPrimaryMotion,
                Vector3d initialHookOffset,
                double initialHookSpacing,
                PartnerReachBand partnerReachBand)
            {
                _context = context;
                _permittedPrimaryMotion = permittedPrimaryMotion;
                _initialHookOffset = initialHookOffset;
                _initialHookSpacing = initialHookSpacing;
                _partnerReachBand = partnerReachBand;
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
                // When placement fails, the hook is Point3d.Unset and the point is marked
                // unreachable.
                bool partnerHookFound = TryFindPartnerHook(
                    _context.PartnerCrane.SwingBasePoint,
                    _context.PartnerStartHook,
                    primaryHook,
                    _initialHookOffset,
                    _initialHookSpacing,
                    _partnerReachBand,
                    out Point3d partnerHook);
                return new ReachPathPoint(motionFraction, partnerHook, partnerHookFound);
            }
        }

        private readonly struct ReachPathPoint
        {
            public ReachPathPoint(double motionFraction, Point3d partnerHook, bool isReachable)
            {
                MotionFraction = motionFraction;
                PartnerHook = partnerHook;
                IsReachable = isReachable;
            }

            public double MotionFraction { get; }
            public Point3d PartnerHook { get; }
            public bool IsReachable { get; }
        }

        private readonly struct PartnerReachBand
        {
            public PartnerReachBand(double minimumRadius, double maximumRadius)
            {
                MinimumRadius = minimumRadius;
                MaximumRadius = maximumRadius;
            }

            public double MinimumRadius { get; }
            public double MaximumRadius { get; }

            /// <summary>
            /// A non-finite radius fails. Both limits are inclusive within the tolerance.
            /// </summary>
            public bool Contains(double radius, double toleranceMm = 1e-06)
            {
                return MathUtils.IsFinite(radius) &&
                       MathUtils.GreaterThanOrEqual(radius, MinimumRadius, toleranceMm) &&
                       MathUtils.LessThanOrEqual(radius, MaximumRadius, toleranceMm);
            }
        }
    }
}
