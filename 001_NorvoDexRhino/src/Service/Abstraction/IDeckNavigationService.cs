/*
 * Declares reading a document's deck heights and moving the construction plane to a given height.
 */
using System.Collections.Generic;
using NorvoDex.Core.Models.Cargo;
using Rhino;

namespace NorvoDex.Rhino.Service.Abstraction;

public interface IDeckNavigationService
{
    IReadOnlyList<double> GetDeckHeights(RhinoDoc doc);
    void SetConstructionPlaneHeight(RhinoDoc doc, double height);
}
