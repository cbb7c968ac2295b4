/*
 * Holds the user's rigging choices: rigging type, optional top and crane spreaders, sling lengths
 * and tolerance, sling weight, and correction and belly sling flags.
 */
using NorvoDex.Core.Constants;

namespace NorvoDex.Core.Dto.CraneDto;

public sealed class RiggingInput
{
    public RiggingType RiggingType { get; set; }
    public SpreaderOptionItem? TopSpreader { get; set; }
    public SpreaderOptionItem? CraneSpreader { get; set; }
    public double SlingLengthToCargoMm { get; set; }
    public double SlingLengthTopToLowerMm { get; set; }
    public double SlingLengthSpreaderToHookMm { get; set; }
    public double SlingLengthToleranceMm { get; set; }
    public double SlingsWeightTons { get; set; }
    public bool EnableSlingsCorrection { get; set; }
    public bool EnableBellySlings { get; set; }
}
