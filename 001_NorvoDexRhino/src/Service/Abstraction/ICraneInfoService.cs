/*
 * Declares crane lookups for a Rhino document: listing cranes, fetching one by integer id, and
 * computing angle changes toward a plan point.
 */
using System.Collections.Generic;
using NorvoDex.Core.Dto.CraneDto;
using Rhino;

namespace NorvoDex.Rhino.Service.Abstraction;

public interface ICraneInfoService
{
    IReadOnlyList<CraneInfo> LoadCranes(RhinoDoc doc, bool checkValidCranes = false);
    CraneInfo FindCraneById(RhinoDoc doc, int craneId);
    /// <summary>
    /// Try-style: the bool result reports success, and both the swing and luffing deltas come back
    /// through out parameters.
    /// </summary>
    bool TryCalculateCraneAngleToHookPoint(
        RhinoDoc doc,
        int craneId,
        double targetX,
        double targetY,
        out double swingDeltaDeg,
        out double luffingDeltaDeg);
}
