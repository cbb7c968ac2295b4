/*
 * User text keys for rigging objects: a source key and its value, the cargo and crane they belong
 * to, weight, hook load, the cargo's original transform, part type and spreader lifting points.
 */
namespace NorvoDex.Core.Constants.UserTextKeys;

public readonly struct Rigging
{
    // Standard source marker used by manufactured rigging objects.
    public const string RiggingObjectSourceKey = "EllarixRiggingSource";
    /// <summary>
    /// The value written under the source key above; key and value work as a pair.
    /// </summary>
    public const string RiggingObjectSourceValue = "CraneRigging";

    // Cargo/Crane scope markers.
    public const string RiggingCargoIdKey = "RiggingCargoId";
    public const string RiggingCraneIdKey = "RiggingCraneId";

    public const string RiggingWeightTonsKey = "RiggingWeight";
    public const string RiggingHookLoadKnKey = "HookLoadKn";
    public const string OriginalCargoTransform = "RiggingOriginalCargoTransform";
    /// <summary>
    /// The part type key takes one of the four part type values listed below it.
    /// </summary>
    public const string RiggingPartTypeKey = "RiggingPartType";
    public const string RiggingPartTypeHook = "CraneHook";
    public const string RiggingPartTypeHoistLine = "HoistLine";
    public const string RiggingPartTypeCargoShackle = "CargoShackle";
    public const string RiggingPartTypeSpreaderShackle = "SpreaderShackle";
    public const string SpreaderLiftingPoints = "SpreaderLiftingPoints";
}
