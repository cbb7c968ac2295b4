using NorvoDex.Core.Utils;

namespace NorvoDex.Core.Dto.CraneDto;

/// <summary>
/// Describes one SWL violation detected after a crane move or lift: the load exceeded the
/// crane's safe working load at its swing radius.
/// </summary>
public readonly struct CraneOverload(int craneId, double loadTons, double maxLoadTons, double rangeMm)
{
    public int CraneId { get; } = craneId;
    public double LoadTons { get; } = loadTons;
    public double MaxLoadTons { get; } = maxLoadTons;
    public double RangeMm { get; } = rangeMm;

    /// <summary>
    /// Evaluates a move's final pose: returns the overload's detail when the load exceeds
    /// the crane's safe working load at its swing radius, else null.
    /// A crane with no bundled table is <see cref="LoadChart.Unconstrained"/> and never overloads.
    /// </summary>
    public static CraneOverload? Evaluate(int craneId, LoadChart loadChart, double rangeMm, double loadTons)
    {
        // A load of zero or below, within 1e-6, counts as no load and never overloads.
        if (MathUtils.LessThanOrEqual(loadTons, 0.0, 1e-6))
            return null;

        // Example: 12 t against a 10 t limit at this radius is an overload; 10.0000005 t is not,
        // because of the tolerance.
        var maxLoad = loadChart.MaxLoadTonsAt(rangeMm);
        if (!MathUtils.LessThanOrEqual(loadTons, maxLoad, 1e-6))
            return new CraneOverload(craneId, loadTons, maxLoad, rangeMm);

        return null;
    }

    public string Describe()
        => $"OVERLOAD — Crane {CraneId}: load {LoadTons:0.#} t exceeds the {MaxLoadTons:0.#} t safe working load at {RangeMm / 1000.0:0.##} m radius.";
}
