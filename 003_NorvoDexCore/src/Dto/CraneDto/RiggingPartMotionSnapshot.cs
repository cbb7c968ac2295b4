/*
 * Describes one rigging object for motion: its id, owning crane, cargo, whether it is a hoist
 * line, and the line's endpoints.
 */
using System;
using Rhino.Geometry;

namespace NorvoDex.Core.Dto.CraneDto;

public readonly struct RiggingPartMotionSnapshot
{
    /// <summary>
    /// Stores values unchecked; CraneRiggingMotionSnapshot validates ids, cargo links and
    /// hoist-line endpoints.
    /// </summary>
    public RiggingPartMotionSnapshot(
        Guid objectId,
        int craneId,
        Guid cargoId,
        bool isHoistLine,
        Point3d lineStart,
        Point3d lineEnd)
    {
        ObjectId = objectId;
        CraneId = craneId;
        CargoId = cargoId;
        IsHoistLine = isHoistLine;
        LineStart = lineStart;
        LineEnd = lineEnd;
    }

    public Guid ObjectId { get; }
    public int CraneId { get; }
    public Guid CargoId { get; }
    public bool IsHoistLine { get; }
    public Point3d LineStart { get; }
    public Point3d LineEnd { get; }
}
