/*
 * Declares a single Execute on a document that returns a Rhino command result.
 */
using Rhino;
using Rhino.Commands;

namespace NorvoDex.Rhino.Service.Abstraction;

public interface IVisibilityLineService
{
    Result Execute(RhinoDoc doc);
}
