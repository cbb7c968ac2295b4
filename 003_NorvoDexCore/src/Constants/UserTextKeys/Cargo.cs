/*
 * User text keys stored on cargo objects: dimensions, weight, ports, reference, stacking and deck
 * options, area and COG, tower section sizes, lashing input versions and lifting points.
 */
namespace NorvoDex.Core.Constants.UserTextKeys;

public struct Cargo
{
    public const string Type = "CargoType"; 
    public const string Volume = "Volume"; 
    public const string Items = "Items"; 
    /// <summary>
    /// Quantity is stored under the shortened key "Qtty".
    /// </summary>
    public const string Quantity = "Qtty";
    public const string Length = "Length"; 
    public const string Width = "Width"; 
    public const string Height = "Height"; 
    public const string Weight = "Weight"; 
    /// <summary>
    /// These stored texts, "POL" and "POD", match the POL and POD cargo layer names.
    /// </summary>
    public const string PortOfLoading = "POL"; 
    public const string PortOfDestination = "POD"; 
    public const string Notes = "Notes";
    public const string Reference = "Ref"; 
    public const string Stackable = "Stackable";
    public const string Deckoption = "Deckoption";

    public const string Area = "Area"; 
    public const string Cog = "Cog"; 
    /// <summary>
    /// OriginalCog is a separate key from Cog, so the two values can differ.
    /// </summary>
    public const string OriginalCog = "OriginalCog";

    /// <summary>
    /// Tower keys drop the "Tower" prefix in their stored text, e.g. "OdSmall".
    /// </summary>
    public const string TowerOdSmall = "OdSmall";
    public const string TowerOdLarge = "OdLarge";
    public const string TowerAddToLengthEachSide = "AddToLengthEachSide";
    public const string TowerFrameHeight = "FrameHeight";
    public const string TowerFrameWidth = "FrameWidth";

    public const string LashingInputVersions = "LashingInputVersions";
    public const string LiftingPoints = "LiftingPoints";
}
