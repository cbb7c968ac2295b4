/*
 * Picks the sling force calculator from the rigging type, the belly-sling flag and the crane
 * count. Only one or two cranes are handled. Slings-only rigging switches between the belly and
 * four-point calculators on the flag, one spreader ignores the flag, and two or three spreaders
 * need the flag off.
 */
using NorvoDex.Core.Service.Abstraction;
using NorvoDex.Core.Service.CraneRigging.SlingForces;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CraneDto;

namespace NorvoDex.Core.Service.CraneRigging
{
    public static class SlingForceCalculatorFactory
    {
        public static ISlingForceCalculator? Resolve(int craneCount, RiggingInput input)
        {
            // With slings only, EnableBellySlings picks the belly or four-point calculator.
            if (input.RiggingType == RiggingType.SlingsOnly && craneCount is >= 1 and <= 2)
            {
                return input.EnableBellySlings
                    ? new SlingOnlyBellyForceCalculator()
                    : new FourPointEquilibriumSlingForceCalculator();
            }

            // One spreader gets its calculator whether or not belly slings are enabled.
            if (input.RiggingType == RiggingType.OneSpreader && craneCount is >= 1 and <= 2)
                return new OneSpreaderEquilibriumSlingForceCalculator();
            else if (!input.EnableBellySlings && input.RiggingType == RiggingType.TwoSpreaders && craneCount is >= 1 and <= 2)
                return new TwoSpreaderEquilibriumSlingForceCalculator();
            else if (!input.EnableBellySlings && input.RiggingType == RiggingType.ThreeSpreaders && craneCount is >= 1 and <= 2)
                return new ThreeSpreaderEquilibriumSlingForceCalculator();

            // Any other crane count, type, or belly-enabled two- or three-spreader input returns
            // null, and the caller must handle it.
            return null;
        }
    }
}
