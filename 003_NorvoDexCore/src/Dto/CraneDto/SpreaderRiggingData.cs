/*
 * Spreader size, shackle definitions, point drop and raise, and top and bottom point offsets used
 * to build spreader rigging; list properties start as empty arrays.
 */
using System;
using System.Collections.Generic;

namespace NorvoDex.Core.Dto.CraneDto;

public sealed class SpreaderRiggingData
{
    public double LengthMm { get; set; }
    public double HeightMm { get; set; }
    public IReadOnlyList<SpreaderShackleDefinition> ShackleDefinitions { get; set; } = Array.Empty<SpreaderShackleDefinition>();
    public double TopPointDropMm { get; set; }
    public double BottomPointRaiseMm { get; set; }
    public IReadOnlyList<double> TopPointOffsetsMm { get; set; } = Array.Empty<double>();
    public IReadOnlyList<double> BottomPointOffsetsMm { get; set; } = Array.Empty<double>();
}

/// <summary>
/// One shackle at a spreader attachment level, with its definition index and weight in tons.
/// </summary>
public sealed class SpreaderShackleDefinition
{
    public SpreaderAttachmentLevel Level { get; set; }
    public int DefinitionIndex { get; set; }
    public double WeightTons { get; set; }
}
