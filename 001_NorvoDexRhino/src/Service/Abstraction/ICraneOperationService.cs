/*
 * Declares a crane move pipeline in which Capture's context feeds Plan, and Plan's result feeds
 * Execute. Apply accepts a request on its own, and both Execute and Apply report failure as a bool
 * with a message.
 */
using NorvoDex.Core.Dto.CraneDto;
using Rhino;

namespace NorvoDex.Rhino.Service.Abstraction;

public interface ICraneOperationService
{
    CraneMoveContext Capture(RhinoDoc doc, CraneMoveRequest request);
    CraneMovePlan Plan(RhinoDoc doc, CraneMoveContext context, double swingDeltaDeg, double luffingDeltaDeg);
    (bool success, string errorMessage) Execute(RhinoDoc doc, CraneMovePlan plan, bool redrawImmediately = true);
    (bool success, string errorMessage) Apply(RhinoDoc doc, CraneMoveRequest request);
}
