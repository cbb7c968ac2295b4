/*
 * Page orientation for layout printing; lower-case none is default 0.
 */
namespace NorvoDex.Core.Dto.LayoutPrintDto;

public enum LayoutOrientation
{
    none,
    Portrait,
    Landscape
}
