/*
 * Turns a requested swing and luffing change for one crane into the change it can actually make.
 * Swing passes through unchanged, while luffing is limited so that the final angle stays inside
 * the crane's luffing range; bad inputs throw instead of returning a failed solution.
 */
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Utils;

namespace NorvoDex.Core.Service.CraneMotion
{
    public sealed class SingleCraneMotionSolver : ISingleCraneMotionSolver, ICraneMotionSolver
    {
        public CraneMotionSolution Solve(
            CraneMoveContext context,
            double swingDeltaRequested,
            double luffingDeltaRequested)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));

            if (!MathUtils.IsFinite(swingDeltaRequested))
                throw new ArgumentOutOfRangeException(nameof(swingDeltaRequested), "Requested swing delta must be finite.");

            if (!MathUtils.IsFinite(luffingDeltaRequested))
                throw new ArgumentOutOfRangeException(nameof(luffingDeltaRequested), "Requested luffing delta must be finite.");

            CraneInfo crane = context.PrimaryCrane;
            if (crane == null)
                throw new ArgumentException("Primary crane is required.", nameof(context));

            // The luffing range must be finite and ordered before Clamp can be given sensible
            // bounds.
            if (!MathUtils.IsFinite(context.PrimaryStartLuffingDeg)
                || !MathUtils.IsFinite(crane.MinLuffingDeg)
                || !MathUtils.IsFinite(crane.MaxLuffingDeg)
                || crane.MinLuffingDeg > crane.MaxLuffingDeg)
            {
                throw new ArgumentException("Primary crane luffing geometry is invalid.", nameof(context));
            }

            // The final angle is clamped, not the delta. For example, a start of 70, a request of
            // +20 and a maximum of 80 give 80, so the returned luffing delta is 10.
            double finalLuffingDeg = MathUtils.Clamp(
                context.PrimaryStartLuffingDeg + luffingDeltaRequested,
                crane.MinLuffingDeg,
                crane.MaxLuffingDeg);

            var delta = new CraneAngleDelta(
                swingDeltaRequested,
                finalLuffingDeg - context.PrimaryStartLuffingDeg);

            return CraneMotionSolution.ForSingle(delta);
        }
    }
}
