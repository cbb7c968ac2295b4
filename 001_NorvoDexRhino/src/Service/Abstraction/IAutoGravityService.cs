/*
 * Disposable service contract that keeps an auto-gravity on/off flag and a floor height for each
 * Rhino document it is given.
 */
using Rhino;
using System;

namespace NorvoDex.Rhino.Service.Abstraction;

public interface IAutoGravityService : IDisposable
{
    bool IsEnabled(RhinoDoc doc);

    void SetEnabled(RhinoDoc doc, bool enabled);

    double GetFloor(RhinoDoc doc);

    void SetFloor(RhinoDoc doc, double height);
}
