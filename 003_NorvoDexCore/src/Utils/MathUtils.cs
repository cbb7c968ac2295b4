using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.IO;

namespace NorvoDex.Core.Utils
{
    public static class MathUtils
    {
        /// <summary>
        /// Shared default tolerance for every comparison here; values closer than this count as
        /// equal.
        /// </summary>
        public const double Zero = 1e-06;
        public const double DefaultTolerance = Zero;
        /// <summary>
        /// Gravity is taken as exactly 10, not 9.81, so any load derived from it is about 2%
        /// higher.
        /// </summary>
        public const double G = 10;

        /// <summary>
        /// Equals checks with tolerance (false if the proposed value is null)
        /// </summary>
        /// <param name="current"></param>
        /// <param name="proposed"></param>
        /// <param name="tolerance"></param>
        /// <returns></returns>
        public static bool Equals(double current, double? proposed, double tolerance = Zero)
        {
            if (!proposed.HasValue) return false;
            return Math.Abs(current - proposed.Value) <= tolerance;
        }

        #region Comparisons

        /// <summary>
        /// Strict by more than the tolerance: GreaterThan(1.0000005, 1) is false.
        /// </summary>
        public static bool GreaterThan(this double a, double b, double tolerance = Zero)
            => a - b > tolerance;

        public static bool LessThan(this double a, double b, double tolerance = Zero)
            => b - a > tolerance;

        /// <summary>
        /// Being the negation of LessThan, it is true within the tolerance, so 0.9999995 &gt;= 1
        /// holds.
        /// </summary>
        public static bool GreaterThanOrEqual(double a, double b, double tolerance = Zero)
            => !LessThan(a, b, tolerance);

        public static bool LessThanOrEqual(double a, double b, double tolerance = Zero)
            => !GreaterThan(a, b, tolerance);
        #endregion

        /// <summary>
        /// Rounds halves away from zero, so 2.345 rounds to 2.35 rather than using banker's
        /// rounding; binary representation can still shift a written half.
        /// </summary>
        public static double Round(double value, int decimalDigits = 2)
            => Math.Round(value, decimalDigits, MidpointRounding.AwayFromZero);

        public static bool IsZero(this double v) => Math.Abs(v) < Zero;

        public static bool IsFinite(this double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        public static bool TryGetUnitVector(Vector3d vector, out Vector3d unitVector)
        {
            unitVector = Vector3d.Unset;
            if (!IsFinite(vector.X) || !IsFinite(vector.Y) || !IsFinite(vector.Z))
                return false;

            double magnitude = Math.Sqrt(vector.X * vector.X + vector.Y * vector.Y + vector.Z * vector.Z);
            // A length at or below 1e-6 is treated as zero, so tiny vectors fail instead of
            // dividing by a near-zero length.
            if (!GreaterThan(magnitude, 0))
                return false;

            unitVector = new Vector3d(vector.X / magnitude, vector.Y / magnitude, vector.Z / magnitude);
            return true;
        }
        /// <summary>
        /// Compares after trimming, case-sensitive; null input throws rather than comparing.
        /// </summary>
        public static bool StringEquals(string a, string b)
            => string.Equals(a.Trim(), b.Trim(), StringComparison.Ordinal);

        #region Path Equals
        /// <summary>
        /// Two blank paths count as equal. Relative paths resolve against the current directory; if
        /// resolution throws, it falls back to a raw case-insensitive compare.
        /// </summary>
        public static bool PathEquals(string existing, string incoming)
        {
            if (string.IsNullOrWhiteSpace(existing) &&
                string.IsNullOrWhiteSpace(incoming))
                return true;

            try
            {
                string normExisting = Path.GetFullPath(existing ?? string.Empty);
                string normIncoming = Path.GetFullPath(incoming ?? string.Empty);

                return string.Equals(normExisting, normIncoming, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(existing, incoming, StringComparison.OrdinalIgnoreCase);
            }
        }
        #endregion

        #region Angle Conversions
        public static double AngleToRadians(double angleDegrees) => angleDegrees * Math.PI / 180;

        public static double RadiansToAngle(this double angleRadians) => angleRadians * 180 / Math.PI;
        public static double MillimetersToMeters(this double millimeters) => millimeters / 1000.0;

        public static double MetersToMillimeters(this double meters) => meters * 1000.0;



        /// <summary>
        /// Maps into (-180, 180], so -180 becomes 180 and 190 becomes -170.
        /// </summary>
        public static double NormalizeAngleDegrees(double angleDegrees)
        {
            while (angleDegrees <= -180) angleDegrees += 360;
            while (angleDegrees > 180) angleDegrees -= 360;
            return angleDegrees;
        }
        #endregion

        #region Interpolation

        public static double Interpolate(double x0, double y0, double x1, double y1, double x)
        {
            double denom = x1 - x0;
            // A zero or reversed x-range returns y1 instead of dividing; x outside [x0, x1]
            // extrapolates linearly.
            return denom <= 0 ? y1 : y0 + (x - x0) / denom * (y1 - y0);
        }

        public static double Interpolate(double start, double end, double weight)
        {
            // Weight 0 gives start and 1 gives end; values outside [0, 1] extrapolate.
            return start + (end - start) * weight;
        }
        #endregion

        #region Geometry Helpers
        public static double DistanceXy(Point3d a, Point3d b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        public static double Clamp(double value, double min, double max) => Math.Max(min, Math.Min(max, value));

        /// <summary>
        /// Returns the highest value that is <b>lower than</b> (strictly or equal, depending on
        /// <paramref name="includeEqual "/>) <paramref name="x"/> among <paramref name="values"/>.
        /// If no such value exists the <b>lowest</b> non‑NaN entry in the collection is returned.
        /// Returns <see langword="null"/> when the collection is empty or contains only NaNs.
        /// </summary>
        public static double? LowerThan(IEnumerable<double> values, double x, bool includeEqual = false)
        {
            double bestLess = double.NegativeInfinity;   // highest candidate below x
            double globalMin = double.PositiveInfinity;  // fallback smallest non‑NaN value

            foreach (double v in values)
            {
                if (double.IsNaN(v)) continue;

                // track global minimum for fallback
                if (v < globalMin)
                    globalMin = v;

                // strictly‑less, or (-∞, x] when includeEqual == true
                bool qualifies = includeEqual ? v <= x : v < x;
                if (qualifies && v > bestLess)
                    bestLess = v;
            }

            if (!double.IsNegativeInfinity(bestLess))
                return bestLess;

            // fall back if nothing was found
            if (double.IsPositiveInfinity(globalMin))
                return null;

            return globalMin;
        }

        /// <summary>
        /// Returns the lowest value that is <b>higher than</b> (strictly or equal, depending on
        /// <paramref name="includeEqual"/>) <paramref name="x"/> among <paramref name="values"/>.
        /// If no such value exists the <b>highest</b> non‑NaN entry in the collection is returned.
        /// Returns <see langword="null"/> when the collection is empty or contains only NaNs.
        /// </summary>
        public static double? HigherThan(IEnumerable<double> values, double x, bool includeEqual = false)
        {
            double bestGreater = double.PositiveInfinity; // lowest candidate above x
            double globalMax = double.NegativeInfinity; // fallback largest non‑NaN value

            foreach (double v in values)
            {
                if (double.IsNaN(v)) continue;

                // track global maximum for fallback
                if (v > globalMax)
                    globalMax = v;

                // strictly‑greater or [x, ∞) when includeEqual == true
                bool qualifies = includeEqual ? v >= x : v > x;
                if (qualifies && v < bestGreater)
                    bestGreater = v;
            }

            if (!double.IsPositiveInfinity(bestGreater))
                return bestGreater;

            if (double.IsNegativeInfinity(globalMax))
                return null;

            return globalMax;
        }
        #endregion
    }
}
