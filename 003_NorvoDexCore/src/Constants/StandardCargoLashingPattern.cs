namespace NorvoDex.Core.Constants;

/// <summary>
/// Lashing patterns numbered from 1, so there is no value 0; a default-initialised field holds no
/// defined pattern.
/// </summary>
public enum StandardCargoLashingPattern
{
    Pattern1 = 1,   // Paralel. Lashing from bottom aft-port to top forward-starboard and from bottom forward-port to top aft-starboard
    Pattern2 = 2,   // X. Lashing from bottom aft-port to top forward-port and from bottom forward-starboard to top aft-starboard
    Pattern3 = 3    // Mirrored of pattern 1. Lashing from bottom forward-port to top aft-starboard and from bottom aft-port to top forward-starboard
}
