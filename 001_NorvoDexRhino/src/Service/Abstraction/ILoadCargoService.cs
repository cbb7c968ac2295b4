/*
 * Declares one call, LoadNextUnloadCargo, that returns a Rhino command result for a document.
 */
using NorvoDex.Core;
using Rhino;
using Rhino.Commands;

namespace NorvoDex.Rhino.Service.Abstraction;

public interface ILoadCargoService
{
    Result LoadNextUnloadCargo(RhinoDoc doc);
}
