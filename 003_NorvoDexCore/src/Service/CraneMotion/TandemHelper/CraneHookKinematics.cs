/*
 * Forward and inverse plan kinematics for a crane hook. CalculateHookPosition places the hook at
 * the jib's range for the final luffing angle, in the direction of the final swing angle around
 * the swing base, and keeps the start hook's height. CalculateMotionToReachHook works the other
 * way: it derives the swing delta from the target's bearing and the luffing delta from its
 * distance, after first checking that the distance lies within the crane's reach band.
 */
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Utils;
using Rhino.Geometry;
using System;

namespace NorvoDex.Core.Service.CraneMotion.TandemHelper
{
    internal static class CraneHookKinematics
    {
        public static Point3d CalculateHookPosition(
            CraneInfo crane,
            double startSwingDeg,
            double startLuffing,
            Point3d startHook,
            CraneAngleDelta motion)
        {
            // Range is the horizontal hook distance from the swing base at the final luffing
            // angle, which is the start angle plus the delta.
            double range = CraneReachCalculator.RangeAt(
                crane.HingeOffsetMm,
                crane.JibLengthMm,
                startLuffing + motion.LuffingDelta,
                crane.HookRollRadiusMm);
            double swingRad = MathUtils.AngleToRadians(startSwingDeg + motion.SwingDelta);
            // Only Z is taken from startHook, so the hook's height does not change with the
            // motion.
            return new Point3d(
                crane.SwingBasePoint.X + range * Math.Cos(swingRad),
                crane.SwingBasePoint.Y + range * Math.Sin(swingRad),
                startHook.Z);
        }

        public static CraneAngleDelta CalculateMotionToReachHook(
            CraneInfo crane,
            double startSwingDeg,
            double startLuffing,
            Point3d targetHook,
            double tolerance = 0.001)
        {
            // Example: a target 1000 mm along +Y from the base has a bearing of 90°, so from a
            // start swing of 30° the delta before normalization is 60°.
            double finalSwingDeg = MathUtils.NormalizeAngleDegrees(
                MathUtils.RadiansToAngle(Math.Atan2(
                    targetHook.Y - crane.SwingBasePoint.Y,
                    targetHook.X - crane.SwingBasePoint.X)) - startSwingDeg);
            double requiredRange = MathUtils.DistanceXy(targetHook, crane.SwingBasePoint);
            // Reach is judged on XY distance, within the tolerance, against the configured
            // distance band. An out-of-band target throws before any luffing angle is computed.
            if (MathUtils.LessThan(requiredRange, crane.MinDistanceInMm, tolerance) ||
                MathUtils.GreaterThan(requiredRange, crane.MaxDistanceInMm, tolerance))
            {
                throw new InvalidOperationException(
                    $"Crane {crane.Id} can not reach position {targetHook}");
            }

            // Clamping keeps the final luffing inside the crane's limits even when the reach
            // formula lands outside them.
            double finalLuffing = MathUtils.Clamp(
                CraneReachCalculator.LuffingForRange(
                    crane.HingeOffsetMm,
                    crane.JibLengthMm,
                    requiredRange,
                    crane.HookRollRadiusMm),
                crane.MinLuffingDeg,
                crane.MaxLuffingDeg);
            return new CraneAngleDelta(finalSwingDeg, finalLuffing - startLuffing);
        }
    }
}
