/*
 * Finds the two support reactions of a beam resting on two supports by taking moments about the
 * near support, then gets the near reaction from vertical force balance. All loads are validated
 * before any summing, and every failure leaves both reactions at zero.
 */
using NorvoDex.Core.Utils;

namespace NorvoDex.Core.Service.CraneRigging.SlingForces.Helper
{
    public static class TwoSupportBeamEquilibriumSolver
    {
        /// <summary>
        /// Solves the vertical support reactions of two parallel sling attachment supports.
        /// Axial coordinates are measured in the same reference system. Loads are in kN.
        /// Reactions are force magnitudes and are always non-negative.
        /// </summary>
        public static bool TryCalculateSupportReactions(
            double supportNearAxialMm,
            double supportFarAxialMm,
            IReadOnlyList<(double AxialPositionMm, double AppliedLoadKn)> loads,
            out double reactionNearKn,
            out double reactionFarKn,
            out TwoSupportBeamEquilibriumError error)
        {
            reactionNearKn = 0.0d;
            reactionFarKn = 0.0d;
            error = TwoSupportBeamEquilibriumError.None;

            if (!MathUtils.IsFinite(supportNearAxialMm) || !MathUtils.IsFinite(supportFarAxialMm))
            {
                error = TwoSupportBeamEquilibriumError.InvalidBeamLength;
                return false;
            }

            const double LengthTolerance = 1.0e-6;
            // Length is signed, so the near support may lie beyond the far one; the sign carries
            // through the division below, and the reactions still come out right.
            double beamLength = supportFarAxialMm - supportNearAxialMm;
            if (!MathUtils.IsFinite(beamLength) || Math.Abs(beamLength) <= LengthTolerance)
            {
                error = TwoSupportBeamEquilibriumError.InvalidBeamLength;
                return false;
            }

            // A separate validation pass ensures a bad load is rejected before any reaction is
            // computed. An empty list passes and gives zero reactions.
            foreach ((double position, double load) in loads)
            {
                if (!MathUtils.IsFinite(position) || !MathUtils.IsFinite(load) || load < 0d)
                {
                    error = TwoSupportBeamEquilibriumError.InvalidLoad;
                    return false;
                }
            }

            double loadSum = 0.0d;
            double momentAroundNear = 0.0d;

            foreach ((double position, double load) in loads)
            {
                loadSum += load;
                momentAroundNear += load * (position - supportNearAxialMm);
            }

            // For example, supports at 0 and 4000 mm with 100 kN at 1000 mm give 25 kN at the far
            // support and 75 kN at the near one.
            reactionFarKn = momentAroundNear / beamLength;
            reactionNearKn = loadSum - reactionFarKn;

            const double NegativeReactionTolerance = 1.0e-6;
            // A negative reaction means the resultant load lies outside the supports. Negatives
            // within 1e-6 are treated as rounding and clamped to zero below.
            if (reactionNearKn < -NegativeReactionTolerance
                || reactionFarKn < -NegativeReactionTolerance)
            {
                reactionNearKn = 0.0d;
                reactionFarKn = 0.0d;
                error = TwoSupportBeamEquilibriumError.NegativeReaction;
                return false;
            }

            reactionNearKn = Math.Max(0d, reactionNearKn);
            reactionFarKn = Math.Max(0d, reactionFarKn);
            return true;
        }
    }
}
