using NorvoDex.Core.Utils;

namespace NorvoDex.Core.Dto.Hydrostatic;

/// <summary>
/// Projected transverse wind area extracted from the extended 3DM X–Z view.
/// </summary>
public sealed class TransverseWindAreaResult
{
    /// <summary>Total transverse area in mm², from the extended-wind 3DM.</summary>
    public double AreaSquareMillimeters { get; set; }

    /// <summary>Total transverse area in m², from the extended-wind 3DM.</summary>
    public double AreaSquareMeters => AreaSquareMillimeters / 1_000_000d;

    /// <summary>
    /// A zero or negative area reports no area.
    /// </summary>
    public bool HasArea => AreaSquareMillimeters > 0d;

    /// <summary>Shape centroid X in mm (model units).</summary>
    public double? CentroidXMm { get; set; }

    /// <summary>Shape centroid Z in mm (model units).</summary>
    public double? CentroidZMm { get; set; }

    /// <summary>Shape centroid X in metres.</summary>
    public double? CentroidXMeters => CentroidXMm is { } x ? x.MillimetersToMeters() : null;

    /// <summary>Shape centroid Z in metres.</summary>
    public double? CentroidZMeters => CentroidZMm is { } z ? z.MillimetersToMeters() : null;

    /// <summary>
    /// Axis-aligned X–Z boxes making up the transverse area, when available.
    /// </summary>
    public IReadOnlyList<WindAreaXzRectangle> AreaRectangles { get; set; } = Array.Empty<WindAreaXzRectangle>();
}

/// <summary>Axis-aligned rectangle in model space: left/right along X, bottom/top along Z.</summary>
public readonly struct WindAreaXzRectangle
{
    /// <summary>
    /// No ordering is enforced, so Length or Height come out negative when left &gt; right or
    /// bottom &gt; top.
    /// </summary>
    public WindAreaXzRectangle(double left, double right, double bottom, double top)
    {
        Left = left;
        Right = right;
        Bottom = bottom;
        Top = top;
    }

    public double Left { get; }

    public double Right { get; }

    public double Bottom { get; }

    public double Top { get; }

    public double Length => Right - Left;

    public double Height => Top - Bottom;
}
