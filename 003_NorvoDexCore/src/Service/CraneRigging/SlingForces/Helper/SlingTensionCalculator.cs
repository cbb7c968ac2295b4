/*
 * Converts the vertical load a sling must carry into its axial tension using the sling's
 * direction. It returns false with an error code for a negative or non-finite load, a direction
 * that cannot be made a unit vector, or a sling that does not point upward.
 */
using NorvoDex.Core.Dto.CraneDto.SlingForceDto;
using NorvoDex.Core.Utils;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.CraneRigging.SlingForces.Helper
{
    public static class SlingTensionCalculator
    {
        public static bool TryCalculateFromVerticalReaction(
            double verticalReactionKn,
            Vector3d slingDirection,
            out SlingTensionCalculation calculation,
            out SlingTensionCalculationError error)
        {
            calculation = default;
            error = SlingTensionCalculationError.None;

            if (!MathUtils.IsFinite(verticalReactionKn) || verticalReactionKn < 0d)
            {
                error = SlingTensionCalculationError.InvalidVerticalReaction;
                return false;
            }

            if (!MathUtils.TryGetUnitVector(slingDirection, out Vector3d unitDirection))
            {
                error = SlingTensionCalculationError.InvalidDirection;
                return false;
            }

            const double UpwardTolerance = 1.0e-6;
            // Horizontal or downward slings are rejected; as Z approaches zero, the division below
            // would grow without bound.
            if (unitDirection.Z <= UpwardTolerance)
            {
                error = SlingTensionCalculationError.NotUpward;
                return false;
            }

            // Tension is the vertical load divided by the unit direction's Z component. For
            // example, 50 kN with Z = 0.5, a sling 30 degrees above horizontal, gives 100 kN.
            calculation = new SlingTensionCalculation(
                unitDirection,
                unitDirection.Z,
                verticalReactionKn / unitDirection.Z);
            return true;
        }
    }
}
