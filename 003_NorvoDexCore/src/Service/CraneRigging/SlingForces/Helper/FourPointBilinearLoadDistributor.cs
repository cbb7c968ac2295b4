/*
 * Splits a cargo's weight into vertical reactions at four lifting points that form a rectangle in
 * plan, by bilinear interpolation of the centre of gravity inside that rectangle. It first
 * searches the point orderings for a corner whose two neighbours give perpendicular sides and
 * whose remaining point closes the rectangle. It then expresses the centre of gravity as fractions
 * u and v along those sides, and each corner receives the weight times its bilinear factor.
 * Heights are ignored throughout; on failure the method returns false with an error code.
 */
using NorvoDex.Core.Utils;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.CraneRigging.SlingForces.Helper
{
    public static class FourPointBilinearLoadDistributor
    {
        /// <summary>
        /// This is the floor for the rectangle-fit tolerance, which is used when the sides are
        /// short.
        /// </summary>
        private const double RectangleAbsoluteToleranceMm = 0.001d;

        public static bool TryCalculateVerticalReactions(
            IReadOnlyList<Point3d> liftingPoints,
            double totalWeightKn,
            Point3d cogMm,
            out double[] reactionsKn,
            out FourPointBilinearLoadDistributionError error)
        {
            // The array is sized before the count check, so a failed call still returns an array
            // of the input length, filled with zeros.
            reactionsKn = new double[liftingPoints.Count];
            error = FourPointBilinearLoadDistributionError.None;

            if (liftingPoints.Count != 4)
            {
                error = FourPointBilinearLoadDistributionError.InvalidPointCount;
                return false;
            }

            // A zero weight is allowed and yields all-zero reactions.
            if (!MathUtils.IsFinite(totalWeightKn) || totalWeightKn < 0d || !cogMm.IsValid)
            {
                error = FourPointBilinearLoadDistributionError.InvalidLoad;
                return false;
            }

            if (liftingPoints.Any(point => !point.IsValid))
            {
                error = FourPointBilinearLoadDistributionError.InvalidPoint;
                return false;
            }

            if (!TryFindPlanRectangle(liftingPoints, out PlanRectangle rectangle))
            {
                error = FourPointBilinearLoadDistributionError.NotRectangle;
                return false;
            }

            Point3d origin = liftingPoints[rectangle.OriginIndex];
            Vector3d axisA = PlanVector(origin, liftingPoints[rectangle.AxisAIndex]);
            Vector3d axisB = PlanVector(origin, liftingPoints[rectangle.AxisBIndex]);
            Vector3d cogVector = PlanVector(origin, cogMm);

            // u is the projection of the centre of gravity onto side A as a fraction of that
            // side's length. For example, a 4000 mm side along X with the centre of gravity 1000
            // mm along it gives u = 0.25.
            double u = PlanDot(cogVector, axisA) / PlanLengthSquared(axisA);
            double v = PlanDot(cogVector, axisB) / PlanLengthSquared(axisB);

            const double VectorNormalizationTolerance = 1.0e-6;
            // A centre of gravity within 1e-6 outside the rectangle is accepted and clamped onto
            // its edge below; anything farther out is rejected.
            if (!(u >= -VectorNormalizationTolerance
                && u <= 1.0d + VectorNormalizationTolerance
                && v >= -VectorNormalizationTolerance
                && v <= 1.0d + VectorNormalizationTolerance))
            {
                error = FourPointBilinearLoadDistributionError.CogOutsideRectangle;
                return false;
            }

            u = MathUtils.Clamp(u, 0d, 1d);
            v = MathUtils.Clamp(v, 0d, 1d);

            // The four factors sum to 1, so the reactions sum to the weight. For example, 100 kN
            // with u = 0.25 and v = 0.5 gives 37.5 at the origin, 12.5 at A, 37.5 at B and 12.5 at
            // the opposite corner.
            reactionsKn[rectangle.OriginIndex] = totalWeightKn * (1d - u) * (1d - v);
            reactionsKn[rectangle.AxisAIndex] = totalWeightKn * u * (1d - v);
            reactionsKn[rectangle.AxisBIndex] = totalWeightKn * (1d - u) * v;
            reactionsKn[rectangle.OppositeIndex] = totalWeightKn * u * v;
            return true;
        }

        /// <summary>
        /// Tries each ordered choice of origin, side A and side B, with the fourth point as the
        /// opposite corner. The first choice that passes is used, so the roles depend on input
        /// order.
        /// </summary>
        private static bool TryFindPlanRectangle(
            IReadOnlyList<Point3d> points,
            out PlanRectangle rectangle)
        {
            for (int originIndex = 0; originIndex < points.Count; originIndex++)
            {
                for (int cornerA = 0; cornerA < points.Count; cornerA++)
                {
                    if (cornerA == originIndex)
                        continue;

                    for (int cornerB = 0; cornerB < points.Count; cornerB++)
                    {
                        if (cornerB == originIndex || cornerB == cornerA)
                            continue;

                        int opposite = FindRemainingIndex(points.Count, originIndex, cornerA, cornerB);
                        if (!IsValidRectangle(points[originIndex], points[cornerA], points[cornerB], points[opposite]))
                            continue;

                        rectangle = new PlanRectangle(originIndex, cornerA, cornerB, opposite);
                        return true;
                    }
                }
            }

            rectangle = default;
            return false;
        }

        private static bool IsValidRectangle(
            Point3d origin,
            Point3d cornerA,
            Point3d cornerB,
            Point3d opposite)
        {
            Vector3d axisA = PlanVector(origin, cornerA);
            Vector3d axisB = PlanVector(origin, cornerB);

            double lengthA = Math.Sqrt(PlanLengthSquared(axisA));
            double lengthB = Math.Sqrt(PlanLengthSquared(axisB));
            double lengthScale = Math.Max(lengthA, lengthB);
            // The tolerance is 1e-6 of the longer side, but never less than 0.001 mm. For example,
            // a 5000 mm side gives 0.005 mm.
            double absoluteTolerance = Math.Max(RectangleAbsoluteToleranceMm, lengthScale * 1.0e-6);

            // This rejects coincident or nearly coincident points, which would also make the later
            // divisions by side length unsafe.
            if (lengthA <= absoluteTolerance || lengthB <= absoluteTolerance)
                return false;

            // The opposite corner must sit at origin + A + B within tolerance, so that the four
            // points close a parallelogram.
            Vector3d diagonalError = new Vector3d(
                opposite.X - (origin.X + axisA.X + axisB.X),
                opposite.Y - (origin.Y + axisA.Y + axisB.Y),
                0d);
            double diagonalErrorLength = Math.Sqrt(PlanLengthSquared(diagonalError));
            if (diagonalErrorLength > absoluteTolerance)
                return false;

            // Requiring the sides to be perpendicular, with the cosine of the angle at most 1e-6,
            // turns the parallelogram into a rectangle.
            double dot = PlanDot(axisA, axisB);
            return Math.Abs(dot) <= lengthA * lengthB * 1.0e-6;
        }

        /// <summary>
        /// Single throws unless exactly one index is left unused; the caller passes three distinct
        /// indices out of four.
        /// </summary>
        private static int FindRemainingIndex(int count, params int[] usedIndices)
        {
            return Enumerable.Range(0, count)
                .Single(index => !usedIndices.Contains(index));
        }

        private static Vector3d PlanVector(Point3d from, Point3d to)
        {
            return new Vector3d(to.X - from.X, to.Y - from.Y, 0d);
        }

        private static double PlanDot(Vector3d a, Vector3d b)
        {
            return a.X * b.X + a.Y * b.Y;
        }

        private static double PlanLengthSquared(Vector3d vector)
        {
            return PlanDot(vector, vector);
        }

        /// <summary>
        /// Records which input index plays each corner role, so the reactions can be written back
        /// in the caller's point order.
        /// </summary>
        private readonly struct PlanRectangle
        {
            public PlanRectangle(int originIndex, int axisAIndex, int axisBIndex, int oppositeIndex)
            {
                OriginIndex = originIndex;
                AxisAIndex = axisAIndex;
                AxisBIndex = axisBIndex;
                OppositeIndex = oppositeIndex;
            }

            public int OriginIndex { get; }
            public int AxisAIndex { get; }
            public int AxisBIndex { get; }
            public int OppositeIndex { get; }
        }
    }
}
