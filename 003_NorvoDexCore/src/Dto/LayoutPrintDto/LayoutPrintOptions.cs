/*
 * Print settings for one page: which layout by id, paper size, orientation, scale, colour mode and
 * whether to print as raster.
 */
namespace NorvoDex.Core.Dto.LayoutPrintDto;

public sealed class LayoutPrintOptions
{
    public Guid LayoutId { get; set; }

    public LayoutPaperSize PaperSize { get; set; }

    public LayoutOrientation Orientation { get; set; }

    public LayoutPrintScale Scale { get; set; }

    public LayoutPrintColor Color { get; set; }

    public bool RasterMode { get; set; }
}
