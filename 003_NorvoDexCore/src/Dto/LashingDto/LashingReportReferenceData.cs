/*
 * Reference lists for a lashing report: choice lists for method, position and direction, base
 * acceleration tables, and position correction definitions. Every property starts as an empty
 * array, so an unconfigured instance yields empty lists rather than null.
 */
namespace NorvoDex.Core.Dto.LashingDto;

public sealed class LashingReportReferenceData
{
    public IReadOnlyList<LashingChoice> CalculationMethods { get; set; } = Array.Empty<LashingChoice>();

    public IReadOnlyList<LashingChoice> VerticalPositions { get; set; } = Array.Empty<LashingChoice>();

    public IReadOnlyList<LashingChoice> LongitudinalPositions { get; set; } = Array.Empty<LashingChoice>();

    public IReadOnlyList<LashingChoice> TransverseDirections { get; set; } = Array.Empty<LashingChoice>();

    public IReadOnlyList<LashingChoice> LongitudinalDirections { get; set; } = Array.Empty<LashingChoice>();

    /// <summary>
    /// Transverse accelerations form a nested table, while the longitudinal and vertical ones are
    /// single lists.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<double>> BaseTransverseAccelerations { get; set; } = Array.Empty<IReadOnlyList<double>>();

    public IReadOnlyList<double> BaseLongitudinalAccelerations { get; set; } = Array.Empty<double>();

    public IReadOnlyList<double> BaseVerticalAccelerations { get; set; } = Array.Empty<double>();

    public IReadOnlyList<PositionCorrectionDefinition> PositionCorrections { get; set; } = Array.Empty<PositionCorrectionDefinition>();
}
