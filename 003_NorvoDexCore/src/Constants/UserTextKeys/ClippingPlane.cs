/*
 * User text key for clipping planes, stored as "CpCrossSession".
 */
namespace NorvoDex.Core.Constants.UserTextKeys;

public struct ClippingPlane
{
    public const string CpCrossSession = "CpCrossSession";
}
