/*
 * Pairs a cargo object id with a crane id; an immutable value with no checks.
 */
using System;

namespace NorvoDex.Core.Dto.CraneDto;

public readonly struct CraneRiggingTopologyPart
{
    public CraneRiggingTopologyPart(Guid cargoId, int craneId)
    {
        CargoId = cargoId;
        CraneId = craneId;
    }

    public Guid CargoId { get; }
    public int CraneId { get; }
}
