/*
 * Lists the document's page layouts with their sizes in millimetres and exports a chosen set of
 * them into one PDF. ExportPdf validates the job, checks that each requested layout still exists,
 * writes the PDF to a hidden temporary file in the target folder, then moves or replaces it onto
 * the destination. The temporary file is removed whether or not the export succeeds.
 * CreateSettings builds each page's capture settings, turning the chosen paper size and
 * orientation into a pixel size at the job's dpi. Layouts are identified by their main viewport id
 * in both listing and export.
 */
using NorvoDex.Core.Dto.LayoutPrintDto;
using NorvoDex.Core.Service.Abstraction;
using NorvoDex.Core.Utils;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.Display;
using Rhino.FileIO;
using System.Drawing;

namespace NorvoDex.Rhino.Service;

public sealed class LayoutPrintService : ILayoutPrintService
{
    private readonly ILayoutPrintJobValidator _jobValidator;

    private const double MillimetersPerInch = 25.4;
    private const double A4ShortSideMm = 210.0;
    private const double A4LongSideMm = 297.0;

    public LayoutPrintService(ILayoutPrintJobValidator jobValidator)
    {
        _jobValidator = jobValidator ?? throw new ArgumentNullException(nameof(jobValidator));
    }

    public IReadOnlyList<LayoutPrintInfo> GetLayouts(RhinoDoc doc)
    {
        if (doc is null)
            throw new ArgumentNullException(nameof(doc));

        // Factor from the document's page units to millimetres: with inches it is 25.4, so an 8.5
        // x 11 page is listed as 215.9 x 279.4.
        var scale = UnitScaleToMillimeters(doc);

        return doc.Views.GetPageViews()
            .OrderBy(page => page.PageNumber)
            .Select(page => new LayoutPrintInfo
            {
                Id = page.MainViewport.Id,
                Name = page.PageName,
                WidthMillimeters = page.PageWidth * scale,
                HeightMillimeters = page.PageHeight * scale
            })
            .ToArray();
    }

    public void ExportPdf(RhinoDoc doc, LayoutPrintJob job)
    {
        if (doc is null)
            throw new ArgumentNullException(nameof(doc));

        _jobValidator.Validate(job);

        // Built once so that validation and writing use the same page objects.
        var pagesById = doc.Views.GetPageViews()
            .ToDictionary(page => page.MainViewport.Id);

        // All layouts are checked before any file is created, so a stale id fails before anything
        // touches the disk.
        ValidateLayouts(job, pagesById);

        var destinationPath = System.IO.Path.GetFullPath(job.FilePath);
        var directory = System.IO.Path.GetDirectoryName(destinationPath)!;
        System.IO.Directory.CreateDirectory(directory);

        // The temporary file sits in the destination folder under a dot-prefixed random name, so
        // the final move stays within one directory and a partly written PDF never sits at the
        // destination path.
        var temporaryPath = System.IO.Path.Combine(
            directory,
            $".{Guid.NewGuid():N}.pdf");

        // Ensure cached page contents reflect the latest document state.
        doc.Views.Redraw();

        try
        {
            Logger.Info("Printing...");
            WritePdf(doc, job, pagesById, temporaryPath);
            PublishFile(temporaryPath, destinationPath);
        }
        finally
        {
            // After a successful publish the temporary file no longer exists, so in practice this
            // only cleans up after a failure.
            TryDeleteTemporaryFile(temporaryPath);
        }

        Logger.Info($"Printed {job.Pages.Count} layout(s) to {job.FilePath}");
    }

    private static void ValidateLayouts(
        LayoutPrintJob job,
        Dictionary<Guid, RhinoPageView> pagesById)
    {
        foreach (var options in job.Pages)
        {
            if (!pagesById.ContainsKey(options.LayoutId))
                throw new InvalidOperationException(
                    "A selected layout no longer exists. Run br_PrintLayouts again.");
        }
    }

    private static void WritePdf(
        RhinoDoc doc,
        LayoutPrintJob job,
        Dictionary<Guid, RhinoPageView> pagesById,
        string path)
    {
        var pdf = FilePdf.Create()
            ?? throw new InvalidOperationException("Rhino PDF could not be initialized.");

        foreach (var options in job.Pages)
        {
            // The indexer cannot miss here, because ValidateLayouts already checked every id.
            var page = pagesById[options.LayoutId];

            try
            {
                using var settings = CreateSettings(doc, page, options, job.Dpi);

                if (!settings.IsValid)
                    throw new InvalidOperationException("The print settings are invalid.");

                if (pdf.AddPage(settings) < 0)
                    throw new InvalidOperationException("Rhino could not add the page to the PDF.");
            }
            catch (Exception ex)
            {
                // Any failure for a page is rethrown with that layout's name, keeping the original
                // exception as the inner one.
                throw new InvalidOperationException(
                    $"Could not print layout '{page.PageName}': {ex.Message}", ex);
            }
        }

        pdf.Write(path);

        // A missing or zero-length file after Write is treated as a failure, so nothing empty gets
        // published.
        if (!System.IO.File.Exists(path) || new System.IO.FileInfo(path).Length == 0)
            throw new IOException("Rhino did not produce a PDF file.");
    }

    private static ViewCaptureSettings CreateSettings(
        RhinoDoc doc,
        RhinoPageView page,
        LayoutPrintOptions options,
        int dpi)
    {
        ResolvePaperSizeMm(doc, page, options, out var widthMm, out var heightMm);

        // Example: A4 portrait at 300 dpi gives 210 * 300 / 25.4 = 2480.3, rounded to 2480, and
        // 297 * 300 / 25.4 = 3507.9, rounded to 3508; checked turns an oversized result into an
        // OverflowException.
        var pixelWidth = MmToPixels(widthMm, dpi);
        var pixelHeight = MmToPixels(heightMm, dpi);
        var size = new Size(pixelWidth, pixelHeight);

        var settings = new ViewCaptureSettings(page, dpi);

        try
        {
            settings.SetViewport(page.MainViewport);
            // The capture rectangle covers the whole pixel area, so the layout fills the entire
            // sheet.
            settings.SetLayout(size, new Rectangle(Point.Empty, size));

            settings.OffsetAnchor = ViewCaptureSettings.AnchorLocation.Center;
            // A centre anchor with zero offset places the page in the middle of the sheet.
            settings.SetOffset(UnitSystem.Millimeters, true, 0, 0);

            // Fixed uses one Rhino page unit per model unit.
            if (options.Scale == LayoutPrintScale.FitToPage)
                settings.SetModelScaleToFit(false);
            else
                settings.SetModelScaleToValue(1.0);

            settings.OutputColor = options.Color switch
            {
                LayoutPrintColor.DisplayColor => ViewCaptureSettings.ColorMode.DisplayColor,
                LayoutPrintColor.BlackAndWhite => ViewCaptureSettings.ColorMode.BlackAndWhite,
                _ => ViewCaptureSettings.ColorMode.PrintColor
            };

            settings.UsePrintWidths = true;
            settings.DrawBackground = false;
            settings.DrawAxis = false;
            settings.RasterMode = options.RasterMode;
        }
        catch
        {
            settings.Dispose();
            throw;
        }

        return settings;
    }

    private static void ResolvePaperSizeMm(
        RhinoDoc doc,
        RhinoPageView page,
        LayoutPrintOptions options,
        out double width,
        out double height)
    {
        double baseWidth;
        double baseHeight;

        if (options.PaperSize == LayoutPaperSize.A4)
        {
            baseWidth = A4ShortSideMm;
            baseHeight = A4LongSideMm;
        }
        else
        {
            var scale = UnitScaleToMillimeters(doc);
            // The page's own size is normalised so the width is the short side; orientation alone
            // then decides the final shape, so a 297 x 210 page set to Portrait prints as 210 x
            // 297.
            baseWidth = Math.Min(page.PageWidth, page.PageHeight) * scale;
            baseHeight = Math.Max(page.PageWidth, page.PageHeight) * scale;
        }

        // NaN, infinite, zero and negative sizes are rejected before any pixel size is computed
        // from them.
        if (!IsValidLength(baseWidth) || !IsValidLength(baseHeight))
            throw new InvalidOperationException(
                $"Layout '{page.PageName}' has an invalid paper size.");

        // Landscape swaps the sides: A4 becomes 297 mm wide and 210 mm high.
        if (options.Orientation == LayoutOrientation.Landscape)
        {
            width = baseHeight;
            height = baseWidth;
        }
        else
        {
            width = baseWidth;
            height = baseHeight;
        }
    }

    private static bool IsValidLength(double value)
        => MathUtils.IsFinite(value) && value > 0;

    private static double UnitScaleToMillimeters(RhinoDoc doc)
        => RhinoMath.UnitScale(doc.PageUnitSystem, UnitSystem.Millimeters);

    private static int MmToPixels(double mm, int dpi)
        => checked((int)Math.Round(mm * dpi / MillimetersPerInch));

    private static void PublishFile(string temporaryPath, string destination)
    {
        // Replace is used when the destination exists (with no backup file) and Move when it does
        // not.
        if (System.IO.File.Exists(destination))
            System.IO.File.Replace(temporaryPath, destination, null);
        else
            System.IO.File.Move(temporaryPath, destination);
    }

    private static void TryDeleteTemporaryFile(string path)
    {
        try
        {
            if (System.IO.File.Exists(path))
                System.IO.File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A stale hidden temporary file should not turn a successful export into a failed command.
            Logger.Error($"Could not remove temporary PDF '{path}': {ex.Message}", ex, showInRhino: false);
        }
    }
}
