/*
 * Failures of a four-point load split: bad input, non-rectangle, COG outside.
 */
namespace NorvoDex.Core.Service.CraneRigging.SlingForces.Helper;

public enum FourPointBilinearLoadDistributionError
{
    None,
    InvalidPointCount,
    InvalidPoint,
    InvalidLoad,
    NotRectangle,
    CogOutsideRectangle
}
