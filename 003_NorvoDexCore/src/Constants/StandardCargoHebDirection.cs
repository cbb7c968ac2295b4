namespace NorvoDex.Core.Constants;

/// <summary>
/// Stoppers the HEB is set against.
/// </summary>
public enum StandardCargoHebDirection
{
    Longitudinal = 0,       // Lash against Forward and Aft Stopper
    Transverse = 1          // Lash against Port and Starboard Stopper
}
