// Stand-in for RhinoCommon (Rhino can't be had here): file write options, file references and
// PDF output. FilePdf writes a real PDF through PDFsharp: one page per captured layout, at the
// capture's paper size, with the page frame, its details' frames and its page-space curves
// (Rhino's display engine, which would render the model into the details, is not here).
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    public partial class FileWriteOptions : IDisposable
    {
        public int FileVersion { get; set; } = RhinoApp.ExeVersion;
        public bool UpdateDocumentPath { get; set; } = true;
        public bool WriteSelectedObjectsOnly { get; set; }
        public bool WriteGeometryOnly { get; set; }
        public bool WriteUserData { get; set; } = true;
        public bool IncludeRenderMeshes { get; set; } = true;
        public bool IncludePreviewImage { get; set; } = true;
        public bool IncludeBitmapTable { get; set; } = true;
        public bool IncludeHistory { get; set; } = true;
        public bool SuppressDialogBoxes { get; set; }
        public bool SuppressAllInput { get; set; }

        public void Dispose() { }
    }

    public partial class FileReference : IDisposable
    {
        private FileReference(string fullPath) { FullPath = fullPath; }

        public string FullPath { get; }

        public static FileReference CreateFromFullPath(string fullPath) => new(Path.GetFullPath(fullPath));

        public void Dispose() { }
    }

    public partial class FilePdf
    {
        private readonly PdfDocument _pdf = new();

        private FilePdf() { }

        public static FilePdf Create() => new();

        /// <summary>Adds one page for the captured layout; returns its index, or -1 when the settings are not valid.</summary>
        public int AddPage(ViewCaptureSettings settings)
        {
            if (settings == null || !settings.IsValid)
                return -1;
            var widthPt = settings.MediaSize.Width / settings.Resolution * 72.0;
            var heightPt = settings.MediaSize.Height / settings.Resolution * 72.0;
            var page = _pdf.AddPage();
            page.Width = XUnit.FromPoint(widthPt);
            page.Height = XUnit.FromPoint(heightPt);

            var layout = settings.PageView;
            var pageWidthMm = layout.PageWidth * RhinoMath.UnitScale(layout.Document.PageUnitSystem, UnitSystem.Millimeters);
            var pageHeightMm = layout.PageHeight * RhinoMath.UnitScale(layout.Document.PageUnitSystem, UnitSystem.Millimeters);
            var toMm = RhinoMath.UnitScale(layout.Document.PageUnitSystem, UnitSystem.Millimeters);
            // The layout is fitted into the paper, centred.
            var scale = Math.Min(widthPt / Math.Max(pageWidthMm, 1e-9), heightPt / Math.Max(pageHeightMm, 1e-9));
            var offsetX = (widthPt - pageWidthMm * scale) / 2;
            var offsetY = (heightPt - pageHeightMm * scale) / 2;
            XPoint Map(Point3d p) => new(offsetX + p.X * toMm * scale, heightPt - (offsetY + p.Y * toMm * scale));

            using var gfx = XGraphics.FromPdfPage(page);
            var pen = settings.OutputColor == ViewCaptureSettings.ColorMode.BlackAndWhite ? XPens.Black : XPens.DarkGray;
            gfx.DrawRectangle(pen, offsetX, offsetY, pageWidthMm * scale, pageHeightMm * scale);
            foreach (var o in layout.Document.Objects.Where(o => o.Attributes.Space == ActiveSpace.PageSpace && o.Attributes.ViewportId == layout.MainViewport.Id))
            {
                var points = o.Geometry switch
                {
                    Curve c => c.GetPoints(),
                    DetailView d => new[] { new Point3d(d.Corner0.X, d.Corner0.Y, 0), new Point3d(d.Corner1.X, d.Corner0.Y, 0), new Point3d(d.Corner1.X, d.Corner1.Y, 0), new Point3d(d.Corner0.X, d.Corner1.Y, 0), new Point3d(d.Corner0.X, d.Corner0.Y, 0) },
                    _ => null,
                };
                if (points != null && points.Length >= 2)
                    gfx.DrawLines(XPens.Black, points.Select(Map).ToArray());
            }
            return _pdf.PageCount - 1;
        }

        public void Write(string filename) => _pdf.Save(filename);
    }
}
