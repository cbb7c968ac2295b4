/*
 * Maps a crane count and a rigging type to the matching geometry calculator. It covers one or two
 * cranes with slings only or with one, two or three spreaders.
 */
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Service.Abstraction;

namespace NorvoDex.Core.Service.CraneRigging;

/// <summary>
/// Resolves the math-only crane rigging calculator for a supported crane packet.
/// </summary>
public static class RiggingGeometryCalculatorFactory
{
    /// <summary>
    /// Returns a new calculator on every call, and null for any other crane count or rigging type,
    /// so callers must check the result before using it.
    /// </summary>
    public static IRiggingGeometryCalculator Resolve(int craneCount, RiggingInput input)
    {
        if (craneCount == 1 && input.RiggingType == RiggingType.SlingsOnly)
            return new SingleCraneSlingsOnlyRiggingGeometryCalculator();

        if (craneCount == 1 && input.RiggingType == RiggingType.OneSpreader)
            return new SingleCraneOneSpreaderRiggingGeometryCalculator();

        if (craneCount == 1 && input.RiggingType == RiggingType.TwoSpreaders)
            return new SingleCraneTwoSpreaderRiggingGeometryCalculator();

        if (craneCount == 1 && input.RiggingType == RiggingType.ThreeSpreaders)
            return new SingleCraneThreeSpreaderRiggingGeometryCalculator();

        if (craneCount == 2 && input.RiggingType == RiggingType.SlingsOnly)
            return new DualCraneSlingsOnlyRiggingGeometryCalculator();

        if (craneCount == 2 && input.RiggingType == RiggingType.OneSpreader)
            return new DualCraneOneSpreaderRiggingGeometryCalculator();

        if (craneCount == 2 && input.RiggingType == RiggingType.TwoSpreaders)
            return new DualCraneTwoSpreaderRiggingGeometryCalculator();

        if (craneCount == 2 && input.RiggingType == RiggingType.ThreeSpreaders)
            return new DualCraneThreeSpreaderRiggingGeometryCalculator();

        return null;
    }
}
