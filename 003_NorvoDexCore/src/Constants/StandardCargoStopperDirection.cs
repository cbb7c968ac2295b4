namespace NorvoDex.Core.Constants;

/// <summary>
/// Stoppers the cargo is set against; values 0 and 1 are stored.
/// </summary>
public enum StandardCargoStopperDirection
{
    Longitudinal = 0,       // Lash against Forward and Aft Stopper
    Transverse = 1          // Lash against Port and Starboard Stopper
}
