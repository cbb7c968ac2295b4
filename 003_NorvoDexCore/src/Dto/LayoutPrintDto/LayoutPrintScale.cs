/*
 * Print scaling, actual size or fit to page; none is 0.
 */
namespace NorvoDex.Core.Dto.LayoutPrintDto;

public enum LayoutPrintScale
{
    none,
    ActualSize,
    FitToPage
}
