/*
 * Contract for clipping either the top view or the 3D view at a given height, with each call
 * reporting success as a bool.
 */
using Rhino;

namespace NorvoDex.Rhino.Service.Abstraction;

public interface IClippingPlaneService
{
    bool ClipTopView(RhinoDoc doc, double height);

    bool Clip3DView(RhinoDoc doc, double height);
}
