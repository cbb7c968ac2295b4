/*
 * Converts between luffing angle and horizontal reach, which is the hinge offset plus the jib's
 * horizontal projection plus the wire wheel radius.
 */
using NorvoDex.Core.Utils;
using Rhino;
using System;

namespace NorvoDex.Core.Service
{
    public static class CraneReachCalculator
    {
        public static double RangeAt(double hingeOffset, double jibLength, double luffingDeg, double wireWheelRadius = 0)
            => hingeOffset + jibLength * Math.Cos(RhinoMath.ToRadians(luffingDeg)) + wireWheelRadius;

        /// <summary>
        /// Inverse of <see cref="RangeAt"/> – returns the luffing angle (°) required to reach <paramref name="range"/>.
        /// </summary>
        public static double LuffingForRange(double hingeOffset, double jibLength, double range, double wireWheelRadius = 0)
        {
            if (MathUtils.IsZero(jibLength)) return 0;
            // Clamping the cosine ratio to [-1, 1] turns an unreachable range into 0° or 180°
            // instead of NaN; offset 2, jib 10 and range 7 give acos(0.5) = 60°.
            return MathUtils.RadiansToAngle(Math.Acos(Math.Max(-1, Math.Min(1, (range - hingeOffset - wireWheelRadius) / jibLength))));
        }
    }
}
