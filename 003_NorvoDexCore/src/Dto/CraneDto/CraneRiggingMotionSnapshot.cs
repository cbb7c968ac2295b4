/*
 * Holds an immutable, checked picture of the rigging parts that move with one crane's cargo,
 * optionally shared with a partner crane in a tandem lift. The constructor copies the parts, runs
 * ValidateTopology, and only then sets its properties. As a result, any snapshot that exists has
 * either passed the checks or carries a validation error. Empty and Invalid are shortcuts that
 * build snapshots with no parts. A non-empty validation error turns off every topology check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvoDex.Core.Utils;

namespace NorvoDex.Core.Dto.CraneDto;

public sealed class CraneRiggingMotionSnapshot
{
    /// <summary>
    /// Throws ArgumentNullException for null parts or null error text. ValidateTopology throws
    /// ArgumentException or ArgumentOutOfRangeException when the ids and parts disagree.
    /// </summary>
    public CraneRiggingMotionSnapshot(
        int activeCraneId,
        int partnerCraneId,
        Guid cargoObjectId,
        IEnumerable<RiggingPartMotionSnapshot> parts,
        string validationError = "")
    {
        ArgumentNullException.ThrowIfNull(parts);
        ArgumentNullException.ThrowIfNull(validationError);

        // Enumerates the sequence once into a private array, so later changes to the caller's
        // collection cannot alter the checked parts.
        RiggingPartMotionSnapshot[] immutableParts = parts.ToArray();
        ValidateTopology(activeCraneId, partnerCraneId, cargoObjectId, immutableParts, validationError);

        ActiveCraneId = activeCraneId;
        PartnerCraneId = partnerCraneId;
        CargoObjectId = cargoObjectId;
        // Wrapped read-only so callers cannot replace elements of the validated array.
        Parts = Array.AsReadOnly(immutableParts);
        ValidationError = validationError;
    }

    public int ActiveCraneId { get; }
    public int PartnerCraneId { get; }
    public Guid CargoObjectId { get; }
    public IReadOnlyList<RiggingPartMotionSnapshot> Parts { get; }
    public string ValidationError { get; }
    /// <summary>
    /// Any error text, even whitespace, marks the snapshot invalid.
    /// </summary>
    public bool IsValid => string.IsNullOrEmpty(ValidationError);
    /// <summary>
    /// A zero partner id means a single-crane snapshot; negative ids are rejected unless an error
    /// is set.
    /// </summary>
    public bool IsTandem => PartnerCraneId > 0;

    /// <summary>
    /// Valid for any non-negative id, with no partner, cargo or parts; a negative id throws.
    /// </summary>
    public static CraneRiggingMotionSnapshot Empty(int activeCraneId)
        => new(activeCraneId, 0, Guid.Empty, Array.Empty<RiggingPartMotionSnapshot>(), string.Empty);

    public static CraneRiggingMotionSnapshot Invalid(int activeCraneId, string validationError)
    {
        // Demands real error text so the result always reports IsValid as false.
        if (string.IsNullOrWhiteSpace(validationError))
            throw new ArgumentException(
                "A validation error is required for an invalid snapshot.",
                nameof(validationError));

        return new(
            activeCraneId,
            0,
            Guid.Empty,
            Array.Empty<RiggingPartMotionSnapshot>(),
            validationError);
    }

    private static void ValidateTopology(
        int activeCraneId,
        int partnerCraneId,
        Guid cargoObjectId,
        IReadOnlyList<RiggingPartMotionSnapshot> parts,
        string validationError)
    {
        // Snapshots that already carry an error skip all checks, so their ids and parts are stored
        // unchecked.
        if (!string.IsNullOrEmpty(validationError))
            return;
        if (activeCraneId < 0)
            throw new ArgumentOutOfRangeException(
                nameof(activeCraneId),
                "Active crane id cannot be negative.");
        if (partnerCraneId < 0)
            throw new ArgumentOutOfRangeException(
                nameof(partnerCraneId),
                "Partner crane id cannot be negative.");
        // Example: active 3 with partner 3 throws; active 3 with partner 0 passes.
        if (partnerCraneId > 0 && partnerCraneId == activeCraneId)
            throw new ArgumentException(
                "Active and partner crane ids must be different.",
                nameof(partnerCraneId));
        // Crane id 0 is allowed only for a completely empty snapshot, so the part loop below never
        // runs for it.
        if (activeCraneId == 0)
        {
            if (partnerCraneId > 0 || cargoObjectId != Guid.Empty || parts.Count > 0)
                throw new ArgumentException(
                    "A populated snapshot requires a valid active crane id.",
                    nameof(activeCraneId));
        }
        // Without a cargo id there can be no partner and no parts.
        if (cargoObjectId == Guid.Empty)
        {
            if (partnerCraneId > 0 || parts.Count > 0)
                throw new ArgumentException(
                    "Rigging parts and tandem topology require a cargo object id.",
                    nameof(cargoObjectId));
        }

        // Collects ids as the loop goes, so a repeated part id is caught on its second occurrence.
        HashSet<Guid> seenIds = new();
        foreach (RiggingPartMotionSnapshot part in parts)
        {
            if (part.ObjectId == Guid.Empty
                || !seenIds.Add(part.ObjectId))
                throw new ArgumentException(
                    "Rigging part object ids must be non-empty and unique.",
                    nameof(parts));
            // A part may not be the cargo object itself and must point to this snapshot's cargo.
            if (part.ObjectId == cargoObjectId
                || part.CargoId != cargoObjectId)
                throw new ArgumentException(
                    "Every rigging part must reference the snapshot cargo.",
                    nameof(parts));
            // With no partner (id 0), every part must belong to the active crane.
            if (part.CraneId != activeCraneId
                && (partnerCraneId <= 0 || part.CraneId != partnerCraneId))
                throw new ArgumentException(
                    "Every rigging part must belong to the active or partner crane.",
                    nameof(parts));

            if (!part.IsHoistLine)
                continue;
            // Only hoist lines are checked for geometry. Both endpoints must be valid, and the Z
            // difference must be one that MathUtils.IsZero does not treat as zero; its sign is not
            // checked.
            if (!part.LineStart.IsValid
                || !part.LineEnd.IsValid
                || MathUtils.IsZero(part.LineStart.Z - part.LineEnd.Z))
                throw new ArgumentException(
                    "Every hoist line must have valid endpoints and a positive vertical span.",
                    nameof(parts));
        }
    }
}
