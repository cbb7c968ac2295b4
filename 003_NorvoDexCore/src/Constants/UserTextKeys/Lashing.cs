namespace NorvoDex.Core.Constants.UserTextKeys;

/// <summary>
/// User text keys on lashing objects; lower case with spaces.
/// </summary>
public struct Lashing
{
    public const string LashType = "lashtype";
    // used for wire CL and WLL
    public const string StrengthInKn = "strength in kN";

    // used for fixed flat chain MO
    public const string DirectionLongitudinal = "direction longitudinal";
    public const string DirectionTransverse = "direction transversal";

    // used for adjustable lashing LO
    public const string Alpha = "alpha";
    public const string Beta = "beta";
    public const string Distance = "distance";
}
