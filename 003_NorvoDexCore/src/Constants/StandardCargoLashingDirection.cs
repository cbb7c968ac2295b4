namespace NorvoDex.Core.Constants;

/// <summary>
/// Side of the cargo carrying the lashing points; values 0 and 1 are stored.
/// </summary>
public enum StandardCargoLashingDirection
{
    PortsideStarboard = 0,  // Lash the diagonal with 4 adjustable lashing points on each side of cargo (Port and Starboard). Lashing (line) is in alignment with aft and forward.
    AftFwd = 1              // Lash the diagonal with 4 adjustable lashing points on aft and 4 on forward. Lashing (line) is in alignment with port and starboard.
}
