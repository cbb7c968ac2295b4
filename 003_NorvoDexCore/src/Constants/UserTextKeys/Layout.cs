/*
 * User text key tagging layout objects with a lashing id.
 */
namespace NorvoDex.Core.Constants.UserTextKeys;

public struct Layout
{
    public const string LayoutLashingId = "LayoutLashingId";
}
