/*
 * Print colour mode: display colours or black and white.
 */
namespace NorvoDex.Core.Dto.LayoutPrintDto;

public enum LayoutPrintColor
{
    none,
    DisplayColor,
    BlackAndWhite
}
