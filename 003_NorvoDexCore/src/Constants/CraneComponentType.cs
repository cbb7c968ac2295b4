/*
 * Crane parts a component can be; Unknown is default 0.
 */
namespace NorvoDex.Core.Constants;

public enum CraneComponentType
{
    Unknown,
    LowerBody,
    UpperBody,
    Jib,
    Hook
}
