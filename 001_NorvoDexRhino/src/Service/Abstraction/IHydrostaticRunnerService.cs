/*
 * Declares two hydrostatic runs on a document, GM and ballast, neither returning a value.
 */
using Rhino;

namespace NorvoDex.Rhino.Service.Abstraction;

public interface IHydrostaticRunnerService
{
    void RunGm(RhinoDoc doc);
    void RunBallast(RhinoDoc doc);
}
