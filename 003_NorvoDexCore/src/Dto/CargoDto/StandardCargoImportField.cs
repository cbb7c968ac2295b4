/*
 * Fields of a standard cargo import row, from item name through position and rotation, plus tower
 * section sizes.
 */
namespace NorvoDex.Core.Dto.CargoDto;

public enum StandardCargoImportField
{
    Items,
    BlockPath,
    Quantity,
    Length,
    Width,
    Height,
    Weight,
    CogX,
    CogY,
    CogZ,
    PortOfLoading,
    PortOfDestination,
    Reference,
    Stackable,
    DeckOption,
    Notes,
    LPosition,
    TPosition,
    VPosition,
    Rotation,

    // Tower section (backend-only; not entered by the user)
    TowerOdSmall,
    /// <summary>
    /// Tower fields come after the user fields, so inserting a field above shifts their numeric
    /// values.
    /// </summary>
    TowerOdLarge,
    TowerAddToLengthEachSide,
    TowerFrameHeight,
    TowerFrameWidth
}
