/*
 * Holds two spreader attachment offsets with Near as the smaller, plus their midpoint and
 * half-distance.
 */
using NorvoDex.Core.Utils;

namespace NorvoDex.Core.Dto.CraneDto;

public readonly struct AttachmentOffsets(double near, double far)
{
    public double Near { get; } = near;
    public double Far { get; } = far;

    public double Midpoint => (Near + Far) / 2.0;
    public double HalfSpan => (Far - Near) / 2.0;

    public static AttachmentOffsets FromSpreaderSelectedOffsets(
        IReadOnlyList<double> selectedOffsetsMm,
        string parameterName)
    {
        if (selectedOffsetsMm == null || selectedOffsetsMm.Count != 2)
            throw new ArgumentException("Exactly two selected spreader attachment points are required.", parameterName);

        // Sorting lets callers pass the points in any order: {900, 300} gives Near 300, Far 900,
        // Midpoint 600, HalfSpan 300.
        var first = Math.Min(selectedOffsetsMm[0], selectedOffsetsMm[1]);
        var second = Math.Max(selectedOffsetsMm[0], selectedOffsetsMm[1]);

        // After sorting, this only trips when the two values coincide within 1e-6.
        if (MathUtils.LessThanOrEqual(second, first, 1e-6))
            throw new ArgumentException("Selected spreader attachment points must be distinct.", parameterName);

        return new AttachmentOffsets(first, second);
    }
}
