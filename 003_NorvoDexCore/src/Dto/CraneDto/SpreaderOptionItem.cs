/*
 * Describes one selectable spreader: key, display label, block source, top point drop and bottom
 * point raise, weight, top and bottom point positions, and the vessels it supports. Optional lists
 * default to empty arrays, and SupportsVessel checks a vessel name against that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvoDex.Core.Dto.CraneDto;

public sealed class SpreaderOptionItem
{
    public SpreaderOptionItem(
        string key,
        string displayLabel,
        string blockName,
        string blockFileName,
        string folder,
        double topPointDropMm,
        double bottomPointRaiseMm,
        double weightTons = 0.0,
        IReadOnlyList<double>? topPointsMm = null,
        IReadOnlyList<double>? bottomPointsMm = null,
        IReadOnlyList<string>? supportedVessels = null)
    {
        Key = key;
        DisplayLabel = displayLabel;
        BlockName = blockName;
        BlockFileName = blockFileName;
        Folder = folder;
        TopPointDropMm = topPointDropMm;
        BottomPointRaiseMm = bottomPointRaiseMm;
        WeightTons = weightTons;
        // Null lists become empty arrays, so these properties are never null after construction.
        TopPointsMm = topPointsMm ?? Array.Empty<double>();
        BottomPointsMm = bottomPointsMm ?? Array.Empty<double>();

        SupportedVessels = supportedVessels ?? Array.Empty<string>();
    }

    public string Key { get; }
    public string DisplayLabel { get; }
    public string BlockName { get; }
    public string BlockFileName { get; }
    public string Folder { get; }
    public double TopPointDropMm { get; }
    public double BottomPointRaiseMm { get; }
    public double WeightTons { get; }
    public IReadOnlyList<double> TopPointsMm { get; }
    public IReadOnlyList<double> BottomPointsMm { get; }
    public IReadOnlyList<string> SupportedVessels { get; }

    /// <summary>
    /// Returns false for null or whitespace input. Otherwise it compares trimmed names ignoring
    /// case, so " Vessel A " matches "vessel a". With an empty supported list it always returns
    /// false.
    /// </summary>
    public bool SupportsVessel(string? vesselIdentifier)
    {
        return !string.IsNullOrWhiteSpace(vesselIdentifier) &&
               SupportedVessels.Any(vessel =>
                   string.Equals(vessel.Trim(), vesselIdentifier.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the label, so text built from the item shows the label.
    /// </summary>
    public override string ToString() => DisplayLabel;
}
