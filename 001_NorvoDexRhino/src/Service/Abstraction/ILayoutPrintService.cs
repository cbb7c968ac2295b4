using System.Collections.Generic;
using NorvoDex.Core.Dto.LayoutPrintDto;
using Rhino;

namespace NorvoDex.Rhino.Service.Abstraction;

/// <summary>
/// Lists available page layouts and exports a layout to PDF.
/// </summary>
public interface ILayoutPrintService
{
    /// <summary>
    /// Lists all page layouts in the document.
    /// </summary>
    IReadOnlyList<LayoutPrintInfo> GetLayouts(RhinoDoc doc);

    /// <summary>
    /// Exports the layout to PDF format.
    /// </summary>
    void ExportPdf(RhinoDoc doc, LayoutPrintJob job);
}
