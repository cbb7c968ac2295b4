/*
 * Cover orientations: transverse panel, longitudinal panel or bulkhead.
 */
namespace NorvoDex.Core.Dto.StabilityDto;

public enum CoverOrientation
{
    PANEL_TRANSVERSE,
    PANEL_LONGITUDINAL,
    BULKHEAD
}
