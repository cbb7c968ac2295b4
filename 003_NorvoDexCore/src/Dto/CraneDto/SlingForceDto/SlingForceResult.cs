/*
 * Per-sling and per-hook force results, with derived midpoint, force vector and load values.
 */
using Rhino.Geometry;

namespace NorvoDex.Core.Dto.CraneDto.SlingForceDto;

public sealed class SlingForceResult
{
    public int Index { get; set; }
    public int HookIndex { get; set; }
    public Line SlingLine { get; set; }
    /// <summary>
    /// Midpoint of the sling line, used as a label position.
    /// </summary>
    public Point3d LabelPointMm => SlingLine.PointAt(0.5);
    public Vector3d UnitDirection { get; set; }
    public double TensionKn { get; set; }
    public double VerticalReactionKn { get; set; }
    /// <summary>
    /// Unit direction scaled by tension; e.g. direction (0,0,1) and 50 kN give (0,0,50).
    /// </summary>
    public Vector3d ForceOnCargoKn => UnitDirection * TensionKn;
}

public sealed class HookReactionResult
{
    public int HookIndex { get; set; }
    public Vector3d ReactionKn { get; set; }
    /// <summary>
    /// Magnitude of the reaction; VerticalLoadKn is its Z part only.
    /// </summary>
    public double LoadKn => ReactionKn.Length;
    public double VerticalLoadKn => ReactionKn.Z;
}
