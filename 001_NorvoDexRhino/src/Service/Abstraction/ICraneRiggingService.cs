/*
 * Declares rigging motion: a snapshot is captured for an active crane, then solved against hook
 * states into per-object motions, plus existence checks by cargo or by crane.
 */
using System;
using System.Collections.Generic;
using NorvoDex.Core.Dto.CraneDto;
using Rhino;

namespace NorvoDex.Rhino.Service.Abstraction;

public interface ICraneRiggingService
{
    CraneRiggingMotionSnapshot CaptureMotionSnapshot(RhinoDoc doc, int activeCraneId);

    /// <summary>
    /// Takes no document, only the captured snapshot, the hook states and the move options.
    /// </summary>
    IReadOnlyList<ObjectMotion> SolveRiggingMotion(
        CraneRiggingMotionSnapshot snapshot,
        IReadOnlyList<CraneHookState> hooks,
        RiggingMoveAngle moveAngle,
        bool keepRigAtCurrentHeight);

    bool HasRigging(RhinoDoc doc, Guid cargoId);

    bool HasRiggingForCrane(RhinoDoc doc, int craneId);
}
