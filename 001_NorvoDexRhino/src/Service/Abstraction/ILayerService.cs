/*
 * Declares a temporary unlock on a document that returns an IDisposable for the caller to dispose.
 */
using System;
using Rhino;

namespace NorvoDex.Rhino.Service.Abstraction;

public interface ILayerService
{
    IDisposable TemporarilyUnlock(RhinoDoc doc);
}
