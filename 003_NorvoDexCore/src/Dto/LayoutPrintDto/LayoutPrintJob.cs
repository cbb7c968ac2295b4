/*
 * One print request: the target file, the resolution, whether to open the PDF afterwards, and the
 * per-layout page options.
 */
namespace NorvoDex.Core.Dto.LayoutPrintDto;

public sealed class LayoutPrintJob
{
    public string FilePath { get; set; } = string.Empty;

    /// <summary>
    /// The resolution defaults to 300 when not set.
    /// </summary>
    public int Dpi { get; set; } = 300;

    public bool OpenPdfAfterSave { get; set; }

    public IReadOnlyList<LayoutPrintOptions> Pages { get; set; } = Array.Empty<LayoutPrintOptions>();
}
