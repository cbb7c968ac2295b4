/*
 * Declares two layout commands on a document, each returning a Rhino command result.
 */
using Rhino;
using Rhino.Commands;

namespace NorvoDex.Rhino.Service.Abstraction;

public interface IDocLayoutService
{
    Result MakeLayout(RhinoDoc doc);
    Result ScaleLayout(RhinoDoc doc);
}
