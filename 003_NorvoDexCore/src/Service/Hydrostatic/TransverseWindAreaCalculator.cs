/*
 * Computes the side-projected wind area of cargo and its centroid in the XZ plane. Input
 * rectangles may overlap, and excluded rectangles are subtracted from the cargo. Every rectangle
 * edge splits the X range into slabs. Within each slab, the cargo Z spans are merged and the
 * excluded spans are cut out, leaving disjoint visible rectangles. Their areas and midpoints are
 * summed for total area and an area-weighted centroid, so overlaps are never counted twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvoDex.Core.Dto.Hydrostatic;
using NorvoDex.Core.Utils;

namespace NorvoDex.Core.Service.Hydrostatic
{
    public static class TransverseWindAreaCalculator
    {
        public static TransverseWindAreaResult Calculate(IEnumerable<WindAreaXzRectangle> projectedCargoRectangles, double tolerance = 1e-6)
        {
            return Calculate(
                projectedCargoRectangles,
                Array.Empty<WindAreaXzRectangle>(),
                tolerance);
        }

        public static TransverseWindAreaResult Calculate(
            IEnumerable<WindAreaXzRectangle> projectedCargoRectangles,
            IEnumerable<WindAreaXzRectangle> excludedAreaRectangles,
            double tolerance = 1e-6)
        {
            if (projectedCargoRectangles == null) throw new ArgumentNullException(nameof(projectedCargoRectangles));
            if (excludedAreaRectangles == null) throw new ArgumentNullException(nameof(excludedAreaRectangles));

            // Degenerate rectangles are dropped first. If no cargo rectangle has both length and
            // height above tolerance, an empty default result is returned before any slab work.
            var cargoRectangles = KeepRectanglesWithArea(projectedCargoRectangles, tolerance);
            if (cargoRectangles.Length == 0)
                return new TransverseWindAreaResult();

            var exclusionRectangles = KeepRectanglesWithArea(excludedAreaRectangles, tolerance);
            var areaRectangles = BuildVisibleAreaRectangles(cargoRectangles, exclusionRectangles, tolerance);
            return BuildResult(areaRectangles, tolerance);
        }

        /// <summary>
        /// Slab breakpoints come from cargo and exclusion edges together, so visible pieces are
        /// also split where an exclusion starts or ends. A slab touched only by exclusions has no
        /// covered intervals and adds nothing.
        /// </summary>
        private static List<WindAreaXzRectangle> BuildVisibleAreaRectangles(
            IReadOnlyCollection<WindAreaXzRectangle> cargoRectangles,
            IReadOnlyCollection<WindAreaXzRectangle> exclusionRectangles,
            double tolerance)
        {
            var areaRectangles = new List<WindAreaXzRectangle>();
            foreach (var slab in CreateXSlabs(cargoRectangles.Concat(exclusionRectangles).ToArray(), tolerance))
            {
                var coveredZIntervals = GetCoveredZIntervals(cargoRectangles, slab, tolerance);
                var excludedZIntervals = GetCoveredZIntervals(exclusionRectangles, slab, tolerance);
                foreach (var visibleInterval in SubtractIntervals(coveredZIntervals, excludedZIntervals, tolerance))
                {
                    if (MathUtils.LessThanOrEqual(visibleInterval.Height, 0.0, tolerance))
                        continue;

                    areaRectangles.Add(new WindAreaXzRectangle(slab.Left, slab.Right, visibleInterval.Bottom, visibleInterval.Top));
                }
            }

            return areaRectangles;
        }

        /// <summary>
        /// Each rectangle adds its area times its midpoint. For example, [0,2]x[0,1] (area 2, mid X
        /// 1) plus [2,4]x[0,3] (area 6, mid X 3) gives area 8 and centroid X (2+18)/8 = 2.5.
        /// </summary>
        private static TransverseWindAreaResult BuildResult(IReadOnlyCollection<WindAreaXzRectangle> areaRectangles, double tolerance)
        {
            double area = 0.0;
            double areaWeightedX = 0.0;
            double areaWeightedZ = 0.0;

            foreach (var rectangle in areaRectangles)
            {
                double rectangleArea = rectangle.Length * rectangle.Height;
                area += rectangleArea;
                areaWeightedX += rectangleArea * ((rectangle.Left + rectangle.Right) / 2.0);
                areaWeightedZ += rectangleArea * ((rectangle.Bottom + rectangle.Top) / 2.0);
            }

            // Area is in squared units, so it is compared against tolerance squared (1e-12 for the
            // default). When the area is not above that, both centroids are null.
            bool hasArea = MathUtils.GreaterThan(area, 0.0, tolerance * tolerance);

            return new TransverseWindAreaResult
            {
                AreaSquareMillimeters = area,
                CentroidXMm = hasArea ? areaWeightedX / area : null,
                CentroidZMm = hasArea ? areaWeightedZ / area : null,
                AreaRectangles = areaRectangles.ToArray()
            };
        }

        private static WindAreaXzRectangle[] KeepRectanglesWithArea(IEnumerable<WindAreaXzRectangle> rectangles, double tolerance)
        {
            return rectangles
                .Where(rectangle => MathUtils.GreaterThan(rectangle.Length, 0.0, tolerance) &&
                                    MathUtils.GreaterThan(rectangle.Height, 0.0, tolerance))
                .ToArray();
        }

        /// <summary>
        /// All left and right edges are sorted, and each consecutive pair forms a slab. Rectangles
        /// [0,4] and [2,6] give breakpoints 0,2,4,6 and slabs [0,2],[2,4],[4,6]. Equal breakpoints
        /// make zero-length slabs, which are skipped. Because every edge is a breakpoint, a
        /// rectangle either spans a slab fully or not at all.
        /// </summary>
        private static XSlab[] CreateXSlabs(IReadOnlyCollection<WindAreaXzRectangle> rectangles, double tolerance)
        {
            var breakpoints = rectangles
                .SelectMany(rectangle => new[] { rectangle.Left, rectangle.Right })
                .OrderBy(x => x)
                .ToArray();

            var slabs = new List<XSlab>();
            for (int i = 0; i < breakpoints.Length - 1; i++)
            {
                var slab = new XSlab(breakpoints[i], breakpoints[i + 1]);
                if (MathUtils.GreaterThan(slab.Length, 0.0, tolerance))
                    slabs.Add(slab);
            }

            return slabs.ToArray();
        }

        private static ZInterval[] GetCoveredZIntervals(
            IEnumerable<WindAreaXzRectangle> rectangles,
            XSlab slab,
            double tolerance)
        {
            return MergeTouchingIntervals(
                rectangles
                    .Where(rectangle => CoversEntireSlab(rectangle, slab, tolerance))
                    .Select(rectangle => new ZInterval(rectangle.Bottom, rectangle.Top)),
                tolerance);
        }

        /// <summary>
        /// Tolerance lets an edge that lies a hair inside the slab still count as covering it.
        /// </summary>
        private static bool CoversEntireSlab(WindAreaXzRectangle rectangle, XSlab slab, double tolerance)
        {
            return MathUtils.LessThanOrEqual(rectangle.Left, slab.Left, tolerance) &&
                   MathUtils.GreaterThanOrEqual(rectangle.Right, slab.Right, tolerance);
        }

        /// <summary>
        /// Intervals are sorted by bottom and merged whenever the next bottom is at or below the
        /// current top within tolerance. So [0,2],[2,5],[7,8] becomes [0,5],[7,8]. The output is
        /// sorted and disjoint, which the subtraction step depends on.
        /// </summary>
        private static ZInterval[] MergeTouchingIntervals(IEnumerable<ZInterval> intervals, double tolerance)
        {
            var orderedIntervals = intervals.OrderBy(interval => interval.Bottom).ToArray();
            if (orderedIntervals.Length == 0)
                return Array.Empty<ZInterval>();

            var merged = new List<ZInterval>();
            var current = orderedIntervals[0];

            for (int i = 1; i < orderedIntervals.Length; i++)
            {
                var next = orderedIntervals[i];
                if (MathUtils.LessThanOrEqual(next.Bottom, current.Top, tolerance))
                {
                    current = new ZInterval(current.Bottom, Math.Max(current.Top, next.Top));
                }
                else
                {
                    merged.Add(current);
                    current = next;
                }
            }

            merged.Add(current);
            return merged.ToArray();
        }

        /// <summary>
        /// When nothing is excluded, the merged cargo intervals are returned unchanged.
        /// </summary>
        private static ZInterval[] SubtractIntervals(
            IReadOnlyCollection<ZInterval> coveredIntervals,
            IReadOnlyCollection<ZInterval> excludedIntervals,
            double tolerance)
        {
            if (coveredIntervals.Count == 0)
                return Array.Empty<ZInterval>();

            if (excludedIntervals.Count == 0)
                return coveredIntervals.ToArray();

            var visibleIntervals = new List<ZInterval>();
            foreach (var covered in coveredIntervals)
            {
                AddVisiblePieces(covered, excludedIntervals, visibleIntervals, tolerance);
            }

            return visibleIntervals.ToArray();
        }

        /// <summary>
        /// Exclusions are walked in ascending order while a cursor moves up the covered span. A gap
        /// below each exclusion is emitted, and the cursor then jumps to that exclusion's top. For
        /// covered [0,10] with exclusions [2,4],[6,12], this emits [0,2] and [4,6]. The cursor then
        /// reaches 12, at or above 10, so it returns early with no tail piece.
        /// </summary>
        private static void AddVisiblePieces(
            ZInterval covered,
            IEnumerable<ZInterval> excludedIntervals,
            ICollection<ZInterval> visibleIntervals,
            double tolerance)
        {
            double currentBottom = covered.Bottom;
            foreach (var excluded in excludedIntervals)
            {
                if (MathUtils.LessThanOrEqual(excluded.Top, currentBottom, tolerance))
                    continue;

                // Exclusions are sorted by bottom, so once one starts at or above the covered top,
                // none of the later ones can overlap.
                if (MathUtils.GreaterThanOrEqual(excluded.Bottom, covered.Top, tolerance))
                    break;

                if (MathUtils.GreaterThan(excluded.Bottom, currentBottom, tolerance))
                    visibleIntervals.Add(new ZInterval(currentBottom, Math.Min(excluded.Bottom, covered.Top)));

                currentBottom = Math.Max(currentBottom, excluded.Top);
                if (MathUtils.GreaterThanOrEqual(currentBottom, covered.Top, tolerance))
                    return;
            }

            // Whatever lies above the last exclusion, up to the covered top, is visible.
            if (MathUtils.GreaterThan(covered.Top, currentBottom, tolerance))
                visibleIntervals.Add(new ZInterval(currentBottom, covered.Top));
        }

        private readonly struct XSlab
        {
            public XSlab(double left, double right)
            {
                Left = left;
                Right = right;
            }

            public double Left { get; }
            public double Right { get; }
            public double Length => Right - Left;
        }

        private readonly struct ZInterval
        {
            public ZInterval(double bottom, double top)
            {
                Bottom = bottom;
                Top = top;
            }

            public double Bottom { get; }
            public double Top { get; }
            public double Height => Top - Bottom;
        }
    }
}
