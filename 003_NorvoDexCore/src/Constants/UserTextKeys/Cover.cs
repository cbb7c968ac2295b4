/*
 * User text keys for covers; the type key is stored as "Capacity".
 */
namespace NorvoDex.Core.Constants.UserTextKeys;

public struct Cover
{
    public const string TypeCoverKey = "Capacity";
    public const string Id = "Id";
    public const string Name = "Name";
    public const string Weight = "Weight";
}
