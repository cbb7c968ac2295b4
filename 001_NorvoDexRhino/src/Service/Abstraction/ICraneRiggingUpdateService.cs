/*
 * Declares updates that set a cargo and its rig to a target angle or to a height above the hatch,
 * each returning success and an error message.
 */
using System;
using Rhino;

namespace NorvoDex.Rhino.Service.Abstraction;

public interface ICraneRiggingUpdateService
{
    (bool success, string errorMessage) ApplyCargoAndRigAngle(RhinoDoc doc, Guid cargoId, double targetAngleDeg);

    (bool success, string errorMessage) ApplyCargoAndRigHeight(RhinoDoc doc, Guid cargoId, double heightAboveHatchMm);
}
