/*
 * String keys under which crane rigging steps share cargo data (COG, bounding box, transform,
 * lifting points), the rigging geometry and sling tension results, and sheave and hook-top points.
 */
namespace NorvoDex.Core.Constants;

public static class CraneRiggingContextKeys
{
    public const string CargoCog = "CargoCog";
    public const string CargoBBox = "CargoBBox";
    public const string LiftingPoints = "LiftingPoints";
    public const string CargoTransform = "CargoTransform";
    public const string TowerRiggingData = "TowerRiggingData";
    public const string RiggingGeometryResult = "RiggingGeometryResult";
    public const string SlingTensionResult = "SlingTensionResult";
    public const string SheavePoints = "SheavePoints";
    public const string HookTopPoints = "HookTopPoints";
    /// <summary>
    /// Spreader and cargo shackle choices are stored as definition indexes, each under its own key,
    /// apart from the matching rigging data; the shackle weight has a key of its own.
    /// </summary>
    public const string SpreaderDefinitionIndex = "SpreaderDefinitionIndex";
    public const string TopSpreaderRiggingData = "TopSpreaderRiggingData";
    public const string LowerSpreaderDefinitionIndex = "LowerSpreaderDefinitionIndex";
    public const string LowerSpreaderRiggingData = "LowerSpreaderRiggingData";
    public const string CargoShackleDefinitionIndex = "CargoShackleDefinitionIndex";
    public const string CargoShackleWeightTons = "CargoShackleWeightTons";
}
