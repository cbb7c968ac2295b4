namespace NorvoDex.Core.Dto.CraneDto;

/// <summary>
/// Parameters for a planned crane move command.
/// </summary>
public sealed class CraneMoveRequest
{
    /// <summary>
    /// Defaults match CraneMoveContext: fixed angle, and the rig kept at its current height.
    /// </summary>
    public RiggingMoveAngle MoveAngle { get; set; } = RiggingMoveAngle.FixedAngle;

    public bool KeepRigAtCurrentHeight { get; set; } = true;

    /// <summary>
    /// The deltas are relative changes in degrees, not absolute angles.
    /// </summary>
    public int CraneId { get; set; }
    public double SwingDeltaDeg { get; set; }
    public double LuffingDeltaDeg { get; set; }
}
