using Rhino.Geometry;

namespace NorvoDex.Core.Dto.VisibilityLine;

/// <summary>
/// Points and the ship length needed to work out the bridge visibility line. The two obstruction
/// points bound the obstruction across Y, and the two draft points mark the hull's aft and forward
/// ends.
/// </summary>
public sealed record VisibilityLineCalculationInput
{
	/// <summary>
	/// The eye point from which visibility is calculated.
	/// </summary>
	public Point3d EyePoint { get; set; }

	/// <summary>
	/// The obstruction point with the largest Y coordinate.
	/// </summary>
	public Point3d ObstructionPointMaxY { get; set; }

	/// <summary>
	/// The obstruction point with the smallest Y coordinate.
	/// </summary>
	public Point3d ObstructionPointMinY { get; set; }

	/// <summary>
	/// The draft point at the aft end of the hull.
	/// </summary>
	public Point3d AftDraftPoint { get; set; }

	/// <summary>
	/// The draft point at the forward end of the hull.
	/// </summary>
	public Point3d ForwardDraftPoint { get; set; }

	/// <summary>
	/// The length between perpendiculars in metres.
	/// </summary>
	public double ShipLppMetres { get; set; }
}
