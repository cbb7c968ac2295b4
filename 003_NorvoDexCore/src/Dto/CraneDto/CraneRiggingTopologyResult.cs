/*
 * Reports the outcome of working out a rigging topology: a single-crane result, a tandem result
 * with a partner crane and cargo, or an error. The constructor is private, so the three static
 * factories are the way to build one, and each checks its own inputs.
 */
using System;

namespace NorvoDex.Core.Dto.CraneDto;

public readonly struct CraneRiggingTopologyResult
{
    private CraneRiggingTopologyResult(
        int partnerCraneId,
        Guid cargoId,
        string error)
    {
        PartnerCraneId = partnerCraneId;
        CargoId = cargoId;
        Error = error;
    }

    /// <summary>
    /// The cargo id may stay Guid.Empty here, unlike in Tandem.
    /// </summary>
    public static CraneRiggingTopologyResult Single(Guid cargoId = default)
        => new(0, cargoId, string.Empty);

    public int PartnerCraneId { get; }
    public Guid CargoId { get; }
    public string Error { get; }
    public bool IsValid => string.IsNullOrEmpty(Error);

    public static CraneRiggingTopologyResult Tandem(
        int partnerCraneId,
        Guid cargoId)
    {
        // Tandem needs a positive partner id and a real cargo id, matching the snapshot's tandem
        // rules.
        if (partnerCraneId <= 0)
            throw new ArgumentOutOfRangeException(nameof(partnerCraneId));
        if (cargoId == Guid.Empty)
            throw new ArgumentException(
                "A tandem topology requires a cargo id.",
                nameof(cargoId));

        return new(partnerCraneId, cargoId, string.Empty);
    }

    public static CraneRiggingTopologyResult Invalid(string error)
    {
        // Whitespace-only text is rejected, so an Invalid result always has IsValid false.
        if (string.IsNullOrWhiteSpace(error))
            throw new ArgumentException("A topology error is required.", nameof(error));

        return new(0, Guid.Empty, error);
    }
}
