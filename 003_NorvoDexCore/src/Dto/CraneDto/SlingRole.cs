namespace NorvoDex.Core.Dto.CraneDto;

/// <summary>
/// Sling legs; values 0 to 7 are stored.
/// </summary>
public enum SlingRole
{
    // Bottom chain legs, split across hook top / COG left-right / COG front-back quadrants.
    BottomNearFront = 0,
    BottomNearBack = 1,
    BottomFarFront = 2,
    BottomFarBack = 3,

    // Optional direct legs from a hook up to hull lifting points, split near / far like
    // the bottom chain pair so the rigging mirrors hook over ship in Rhino 3D.
    BellyNear = 4,
    BellyFar = 5,

    // Optional direct legs from a lower spreader up to top spreader lifting points.
    TopNear = 6,
    TopFar = 7
}
