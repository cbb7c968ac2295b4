/*
 * Correction curve indexed by integer step: Factor·step^Exponent up to step 6, values from the
 * anchor dictionary for steps 7 to 12 with 1 as fallback, and 1 from step 13 on.
 */
namespace NorvoDex.Core.Dto.LashingDto;

public sealed class PositionCorrectionDefinition
{
    private readonly IReadOnlyDictionary<int, double> _anchors;

    public PositionCorrectionDefinition(
        double factor,
        double exponent,
        IReadOnlyDictionary<int, double> anchors)
    {
        Factor = factor;
        Exponent = exponent;
        _anchors = anchors ?? new Dictionary<int, double>();
    }

    public double Factor { get; }

    public double Exponent { get; }

    public double Power(double ratio)
    {
        return Factor * Math.Pow(ratio, Exponent);
    }

    public double Anchor(int step)
    {
        // E.g. Factor 2, Exponent 0.5, step 4: 2·√4 = 4.
        if (step <= 6)
            return Power(step);

        if (step >= 13)
            return 1d;

        return _anchors.TryGetValue(step, out var value) ? value : 1d;
    }
}
