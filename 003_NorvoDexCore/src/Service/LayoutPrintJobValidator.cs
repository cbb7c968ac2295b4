/*
 * Checks a layout print job before printing and throws ArgumentException with a user-facing
 * message on the first problem it finds. The checks run in this order: the job is not null, it has
 * at least one page, the DPI is in range, the output path is a .pdf path that resolves, and then
 * each page has a distinct non-empty layout id and no setting left at none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NorvoDex.Core.Dto.LayoutPrintDto;
using NorvoDex.Core.Service.Abstraction;

namespace NorvoDex.Core.Service;

public sealed class LayoutPrintJobValidator : ILayoutPrintJobValidator
{
    /// <summary>
    /// Both bounds are inclusive, so 72 and 1200 pass while 71 or 1201 fail.
    /// </summary>
    private const int MinDpi = 72;
    private const int MaxDpi = 1200;

    public void Validate(LayoutPrintJob layoutPrintJob)
    {
        if (layoutPrintJob == null)
            throw new ArgumentNullException(nameof(layoutPrintJob));

        if (layoutPrintJob.Pages == null || layoutPrintJob.Pages.Count == 0)
            throw new ArgumentException("Select at least one layout to print.", nameof(layoutPrintJob));

        if (layoutPrintJob.Dpi < MinDpi || layoutPrintJob.Dpi > MaxDpi)
            throw new ArgumentException($"Resolution must be between {MinDpi} and {MaxDpi} DPI.", nameof(layoutPrintJob));

        // The try covers the extension check and GetFullPath together. The "Choose a PDF output
        // file." exception and any path errors are all rethrown as "Choose a valid PDF output
        // file.", with the cause kept as the inner exception.
        try
        {
            if (string.IsNullOrWhiteSpace(layoutPrintJob.FilePath) ||
                !string.Equals(Path.GetExtension(layoutPrintJob.FilePath), ".pdf", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Choose a PDF output file.");
            }

            // The result is discarded; the call is made only so that malformed paths raise their
            // exceptions here.
            Path.GetFullPath(layoutPrintJob.FilePath);
        }
        catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
        {
            throw new ArgumentException("Choose a valid PDF output file.", nameof(layoutPrintJob), ex);
        }

        // Add returns false for an id already seen, which rejects the job on the second page with
        // that layout.
        var layoutIds = new HashSet<Guid>();

        foreach (LayoutPrintOptions page in layoutPrintJob.Pages)
        {
            if (page == null || page.LayoutId == Guid.Empty)
                throw new ArgumentException("Select valid layouts to print.", nameof(layoutPrintJob));

            if (!layoutIds.Add(page.LayoutId))
                throw new ArgumentException("A layout can only be printed once per PDF.", nameof(layoutPrintJob));

            // A none value in any of the four settings rejects the whole job.
            if (page.PaperSize == LayoutPaperSize.none ||
                page.Orientation == LayoutOrientation.none ||
                page.Scale == LayoutPrintScale.none ||
                page.Color == LayoutPrintColor.none)
            {
                throw new ArgumentException("A selected layout has unsupported print settings.", nameof(layoutPrintJob));
            }
        }
    }
}
