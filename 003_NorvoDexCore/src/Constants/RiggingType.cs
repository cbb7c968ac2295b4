/*
 * Rigging set-ups, from slings only up to three spreaders.
 */
namespace NorvoDex.Core.Constants;

public enum RiggingType
{
    SlingsOnly,
    OneSpreader,
    TwoSpreaders,
    ThreeSpreaders
}
