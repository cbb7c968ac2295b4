namespace NorvoDex.Core.Dto.CraneDto;

/// <summary>
/// Describes whether the requested eye-to-COG angle should be preserved exactly
/// or may be reduced but never increased.
/// </summary>
public enum RiggingMoveAngle
{
    /// <summary>
    /// Explicit values 0 and 1 are stored.
    /// </summary>
    FreeAngle = 0,
    FixedAngle = 1
}
