namespace NorvoDex.Core.Constants.UserTextKeys;

/// <summary>
/// User text keys on crane parts.
/// </summary>
public readonly struct Crane
{
    public const string Id = "Id";
    public const string ComponentType = "ComponentType";

    // Used in viewport labels when exposing current crane pose.
    public const string SwingAngleDegrees = "CraneSlewDeg";
    public const string LuffingAngleDegrees = "CraneBoomDeg";
}
