/*
 * Paper size for layout printing; none is the default 0.
 */
namespace NorvoDex.Core.Dto.LayoutPrintDto;

public enum LayoutPaperSize
{
    none,
    A4,
    Layout
}
