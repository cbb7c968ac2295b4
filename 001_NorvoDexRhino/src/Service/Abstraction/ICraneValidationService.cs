/*
 * Declares a per-crane position check against a Rhino document, returning a bool.
 */
using Rhino;

namespace NorvoDex.Rhino.Service.Abstraction;

public interface ICraneValidationService
{
    bool ValidatePosition(RhinoDoc doc, int craneId);
}
