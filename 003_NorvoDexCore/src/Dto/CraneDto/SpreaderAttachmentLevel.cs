namespace NorvoDex.Core.Dto.CraneDto;

/// <summary>
/// Vertical planes on a spreader definition where cargo- or lower-spreader shackles
/// connect to the spreader body: the top beam or the bottom beam.
/// </summary>
public enum SpreaderAttachmentLevel
{
    /// <summary>Shackle pair near the top of the spreader block.</summary>
    Top = 0,

    /// <summary>Shackle pair near the bottom of the spreader block.</summary>
    Bottom = 1
}
