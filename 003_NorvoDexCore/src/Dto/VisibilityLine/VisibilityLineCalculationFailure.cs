/*
 * Reasons a visibility line calculation fails; None, set to 0, means no failure.
 */
namespace NorvoDex.Core.Dto.VisibilityLine;

public enum VisibilityLineCalculationFailure
{
    None = 0,
    InvalidInput,
    DegenerateWaterline,
    DegenerateRay,
    EyeNotAboveObstructions,
    NoWaterlineIntersection,
    NoForwardPlaneIntersection
}
