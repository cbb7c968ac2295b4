/*
 * String keys for the values a cargo lashing context holds: the chosen lashing pattern, direction
 * and number, HEB and stopper options with their direction and quantity per side, a min-Z snapshot
 * keyed by instance id, and chain quantities.
 */
namespace NorvoDex.Core.Constants;

public static class CargoLashingContextKeys
{
    public const string SelectedLashingPattern = "SelectedLashingPattern";
    public const string SelectedLashingDirection = "SelectedLashingDirection";
    public const string SelectedLashingNumber = "SelectedLashingNumber";

    public const string SelectedHebOption = "SelectedHebOption";
    public const string SelectedHebDirection = "SelectedHebDirection";
    public const string SelectedHebQuantityPerSide = "SelectedHebQuantityPerSide";

    /// <summary>
    /// The snapshot dictionary and its list of instance ids are kept under separate keys.
    /// </summary>
    public const string MinZSnapshotByInstanceIdDictionary = "MinZSnapshotByInstanceIdDictionary";
    public const string MinZSnapshotInstanceIds = "MinZSnapshotInstanceIds";

    public const string SelectedStopperOption = "SelectedStopperOption";
    public const string SelectedStopperDirection = "SelectedStopperDirection";
    public const string SelectedStopperQuantityPerSide = "SelectedStopperQuantityPerSide";

    /// <summary>
    /// The key text differs from the member names: sliding is stored as "SelectedChainQuantityX"
    /// and tipping as "SelectedChainQuantityI", so always look up through the constant.
    /// </summary>
    public const string SelectedSlidingChainQuantity = "SelectedChainQuantityX";
    public const string SelectedTippingChainQuantity = "SelectedChainQuantityI";
}
