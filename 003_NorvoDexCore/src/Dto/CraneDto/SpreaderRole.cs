namespace NorvoDex.Core.Dto.CraneDto;

/// <summary>
/// Which physical spreader (or cargo path) a point belongs to.
/// Cargo handling is at <see cref="Lower"/> when a top spreader is present.
/// </summary>
public enum SpreaderRole
{
    /// <summary>Upper spreader: fixed to hook-soak center on the outer span.</summary>
    Top = 0,

    /// <summary>Lower spreader or lifting column when a single spreader is used.</summary>
    Lower = 1
}
