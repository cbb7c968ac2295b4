/*
 * User text keys for vessel data: type, main dimensions, speed, deck heights, extents, eye point,
 * port and tank states, and GM, list and trim.
 */
namespace NorvoDex.Core.Constants.UserTextKeys;

public struct Vessel
{
    public const string ShipType = "Ship_Type";
    public const string ShipLpp = "Ship_Lpp";
    public const string ShipBeam = "Ship_Beam";
    public const string ShipSpeed = "Ship_Speed";
    public const string ShipDeckHeights = "Ship_DeckHeights";
    public const string ShipMinCoordinate = "Ship_MinPoint";
    public const string ShipMaxCoordinate = "Ship_MaxPoint";
    public const string ShipEyePoint = "Ship_EyePoint";
    public const string Loco3Port = "Loco3_Port";
    public const string Loco3TankStates = "Loco3_Tankstates";
    /// <summary>
    /// "gm" and "trim" are the same texts as the tank block's Gm and Trim keys.
    /// </summary>
    public const string Gm = "gm";
    public const string List = "list";
    public const string Trim = "trim";
}
