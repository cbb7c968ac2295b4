/*
 * Declares document access for the file path, ship identifier and ship data, file writing, and
 * redraw control; EnableRedraw also takes flags for redrawing the document and the layers.
 */
using Rhino;
using NorvoDex.Core.Dto;
namespace NorvoDex.Rhino.Service.Abstraction;

public interface IDocumentService
{
    string GetDocumentPath(RhinoDoc doc);
    string GetShipIdentifier(RhinoDoc doc);
    ShipData GetShipData(RhinoDoc doc);
    bool WriteFile(RhinoDoc doc, string filePath);
    void Redraw(RhinoDoc doc);
    bool IsRedrawEnabled(RhinoDoc doc);
    void EnableRedraw(RhinoDoc doc, bool enable, bool redrawDocument, bool redrawLayers);
}
