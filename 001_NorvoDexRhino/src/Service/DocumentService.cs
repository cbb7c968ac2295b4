/*
 * Thin wrapper over a Rhino document for the rest of the program. It reads the document path and
 * the ship settings stored as document keys, builds ship data from those keys and the hull block,
 * writes the document to disk, and controls view redraw. None of the methods keep state between
 * calls.
 */
using NorvoDex.Core.Dto;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using NorvoDex.Rhino.Utils.SelectionUtils;
using Rhino;
using Rhino.FileIO;

namespace NorvoDex.Rhino.Service;

public sealed class DocumentService : IDocumentService
{
    public string GetDocumentPath(RhinoDoc doc)
    {
        return doc.Path;
    }

    public string GetShipIdentifier(RhinoDoc doc)
    {
        // Whitespace-only values count as missing here, which is stricter than the length check in
        // the layer visibility service.
        var identifier = DocumentUtils.GetDocumentKeyValue(doc, "Ship_Type");
        if (string.IsNullOrWhiteSpace(identifier))
            throw new InvalidOperationException("Ship identifier is not configured in the document.");

        return identifier;
    }

    public ShipData GetShipData(RhinoDoc doc)
    {
        // The first block whose keys match all of VesselKeys is treated as the hull. Only GM comes
        // from that block; the other values come from document keys.
        var hullBlock = BlockSelectionUtils.FindBlockMatchAllKeys(doc, BlockSelectionUtils.VesselKeys)
            .FirstOrDefault();

        // Without a hull block the method returns default(ShipData) instead of throwing, so
        // callers must handle that value.
        if (hullBlock is null)
            return default;

        return new ShipData
            (
                DocumentUtils.GetDocumentKeyValue(doc, "Ship_Type"),
                DocumentUtils.GetDocumentDoubleValue(doc, "Ship_Lpp"),
                DocumentUtils.GetDocumentDoubleValue(doc, "Ship_Beam"),
                DocumentUtils.GetDocumentDoubleValue(doc, "Ship_Speed"),
                RhinoObjectUtils.GetDouble(hullBlock, "gm")
            );
    }

    public bool WriteFile(RhinoDoc doc, string filePath)
    {
        // A null document or a blank path returns false without trying to write.
        if (doc is null || string.IsNullOrWhiteSpace(filePath))
            return false;

        try
        {
            // The file is written in the running Rhino version with user data, render meshes,
            // preview image, bitmaps and history. UpdateDocumentPath points the document at the
            // new file afterwards. Dialogs and input are suppressed so the write runs without
            // prompting.
            using var options = new FileWriteOptions
            {
                FileVersion                 = RhinoApp.ExeVersion,
                UpdateDocumentPath          = true,
                WriteSelectedObjectsOnly    = false,
                WriteGeometryOnly           = false,
                WriteUserData               = true,
                IncludeRenderMeshes         = true,
                IncludePreviewImage         = true,
                IncludeBitmapTable          = true,
                IncludeHistory              = true,
                SuppressDialogBoxes         = true,
                SuppressAllInput            = true
            };

            return doc.WriteFile(filePath, options);
        }
        catch (Exception ex)
        {
            // Exceptions are logged and turned into false, so callers check a single failure
            // signal.
            NorvoDex.Rhino.Utils.Logger.Error($"Failed to save Rhino document to '{filePath}'.", ex);
            return false;
        }
    }

    public void Redraw(RhinoDoc? doc)
    {
        // A null document is ignored.
        doc?.Views.Redraw();
    }

    public bool IsRedrawEnabled(RhinoDoc doc)
    {
        return doc.Views.RedrawEnabled;
    }

    public void EnableRedraw(RhinoDoc doc, bool enable, bool redrawDocument, bool redrawLayers)
    {
        doc.Views.EnableRedraw(enable, redrawDocument, redrawLayers);
    }
}
