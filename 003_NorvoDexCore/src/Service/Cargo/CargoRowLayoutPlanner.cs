/*
 * Lays out cargo footprints in rows between a start X and a maximum X. The visible cargo comes
 * first, and the hidden cargo follows as a second section lower in Y. Each section drops
 * candidates without an id or a positive size, then packs the rest greedily into rows in the
 * caller's order. Rows are stacked downwards from the section's top Y. The result gives a target
 * min corner for each placed id, plus a flag per section telling whether it produced any rows.
 */
using NorvoDex.Core.Utils;

namespace NorvoDex.Core.Service.Cargo;

/// <summary>
/// A candidate's footprint spans are measured from its min corner along X and Y.
/// </summary>
public sealed class CargoLayoutCandidate
{
    public CargoLayoutCandidate(Guid id, double spanX, double spanY)
    {
        Id = id;
        SpanX = spanX;
        SpanY = spanY;
    }

    public Guid Id { get; }

    public double SpanX { get; }

    public double SpanY { get; }
}

/// <summary>
/// Target min X and min Y of a placed cargo, in the same units as the spans.
/// </summary>
public sealed class CargoRowPlacement
{
    public CargoRowPlacement(Guid id, double targetMinX, double targetMinY)
    {
        Id = id;
        TargetMinX = targetMinX;
        TargetMinY = targetMinY;
    }

    public Guid Id { get; }

    public double TargetMinX { get; }

    public double TargetMinY { get; }
}

/// <summary>
/// Placements list the visible section first, then the hidden one.
/// </summary>
public sealed class CargoRowLayoutPlan
{
    public CargoRowLayoutPlan(
        IReadOnlyList<CargoRowPlacement> placements,
        bool hasVisibleRows,
        bool hasHiddenRows)
    {
        Placements = placements;
        HasVisibleRows = hasVisibleRows;
        HasHiddenRows = hasHiddenRows;
    }

    public IReadOnlyList<CargoRowPlacement> Placements { get; }

    public bool HasVisibleRows { get; }

    public bool HasHiddenRows { get; }

    /// <summary>
    /// Shared empty plan, returned when the layout bounds are unusable.
    /// </summary>
    public static CargoRowLayoutPlan Empty { get; } = new([], false, false);
}

public static class CargoRowLayoutPlanner
{
    /// <summary>
    /// Gaps in millimetres: 150 between neighbours in a row, 250 between rows, and 20000 between
    /// the visible and hidden sections.
    /// </summary>
    public const double SideBySideGapMm = 150.0;
    public const double NextRowGapMm = 250.0;
    public const double HiddenSectionGapMm = 20000.0;
    public const double CargoToVesselHullGapMm = 5000.0;
    public const double DefaultLayoutMinX = 0.0;
    public const double DefaultLayoutMaxX = 100000.0;

    public static CargoRowLayoutPlan PlanVisibleAndHiddenCargoRows(
        IReadOnlyList<CargoLayoutCandidate> visibleCargoCandidates,
        IReadOnlyList<CargoLayoutCandidate> hiddenCargoCandidates,
        double rowStartMinX,
        double rowMaxX,
        double firstRowMaxY,
        double tolerance)
    {
        // Unusable bounds drop both sections, so neither reports rows.
        if (!HasUsableLayoutBounds(rowStartMinX, rowMaxX, firstRowMaxY, tolerance))
        {
            return CargoRowLayoutPlan.Empty;
        }

        var visibleLayout = PlanCargoSectionRows(
            visibleCargoCandidates,
            rowStartMinX,
            rowMaxX,
            firstRowMaxY,
            tolerance);

        // The hidden section starts 20000 below the lowest visible row's min Y. When no visible
        // rows were placed, it starts at firstRowMaxY and takes the visible section's place.
        var hiddenSectionStartY = visibleLayout.HasRows
            ? visibleLayout.LowestRowMinY - HiddenSectionGapMm
            : firstRowMaxY;

        var hiddenLayout = PlanCargoSectionRows(
            hiddenCargoCandidates,
            rowStartMinX,
            rowMaxX,
            hiddenSectionStartY,
            tolerance);

        var placements = new List<CargoRowPlacement>(visibleLayout.Placements.Count + hiddenLayout.Placements.Count);
        placements.AddRange(visibleLayout.Placements);
        placements.AddRange(hiddenLayout.Placements);

        return new CargoRowLayoutPlan(placements, visibleLayout.HasRows, hiddenLayout.HasRows);
    }

    public static bool HasUsableLayoutBounds(double layoutMinX, double layoutMaxX, double firstRowMaxY, double tolerance)
    {
        // All three values must be finite, and the maximum X must be greater than the minimum X as
        // judged by GreaterThan with the given tolerance.
        return layoutMinX.IsFinite()
               && layoutMaxX.IsFinite()
               && firstRowMaxY.IsFinite()
               && layoutMaxX.GreaterThan(layoutMinX, tolerance);
    }

    private static CargoSectionRowLayout PlanCargoSectionRows(
        IReadOnlyList<CargoLayoutCandidate> cargoCandidates,
        double rowStartMinX,
        double rowMaxX,
        double firstRowMaxY,
        double tolerance)
    {
        var placeableCargoCandidates = GetPlaceableCargoCandidates(cargoCandidates, tolerance);
        if (placeableCargoCandidates.Count == 0)
        {
            // An empty section still reports its start Y as its lowest Y, so the caller can go on
            // from it.
            return CargoSectionRowLayout.Empty(firstRowMaxY);
        }

        var rows = BuildCargoRowPlans(placeableCargoCandidates, rowStartMinX, rowMaxX, tolerance);
        if (rows.Count == 0)
        {
            return CargoSectionRowLayout.Empty(firstRowMaxY);
        }

        // Place this section row by row from its local start Y towards lower Y.
        var placements = new List<CargoRowPlacement>(placeableCargoCandidates.Count);
        // The first row's top edge sits at firstRowMaxY, so its min Y is that value minus the
        // tallest span in the row.
        var currentRowMinY = firstRowMaxY - rows[0].MaxCargoSpanY;
        var lowestRowMinY = currentRowMinY;

        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            if (rowIndex > 0)
            {
                // Each later row drops by its own tallest span plus 250, which leaves a 250 gap
                // below the previous row's bottom. Example: with start 0 and a first row 2000
                // tall, the first row's min Y is −2000. A second row 1000 tall then gets min Y
                // −3250, with its top at −2250.
                currentRowMinY -= row.MaxCargoSpanY + NextRowGapMm;
            }

            var currentMinX = rowStartMinX;
            foreach (var candidate in row.Candidates)
            {
                placements.Add(new CargoRowPlacement(candidate.Id, currentMinX, currentRowMinY));
                // Items in a row sit left to right with 150 between them, all aligned on the row's
                // min Y.
                currentMinX += candidate.SpanX + SideBySideGapMm;
            }

            // Y only decreases row by row, so this ends as the last row's min Y.
            lowestRowMinY = Math.Min(lowestRowMinY, currentRowMinY);
        }

        return new CargoSectionRowLayout(placements, hasRows: true, lowestRowMinY);
    }

    private static List<CargoLayoutCandidate> GetPlaceableCargoCandidates(
        IReadOnlyList<CargoLayoutCandidate> cargoCandidates,
        double tolerance)
    {
        var placeableCargoCandidates = new List<CargoLayoutCandidate>();
        foreach (var candidate in cargoCandidates)
        {
            // Items with an empty Guid, or with a span at or below the tolerance on either axis,
            // are never placed.
            if (candidate.Id == Guid.Empty || candidate.SpanX <= tolerance || candidate.SpanY <= tolerance)
            {
                continue;
            }

            placeableCargoCandidates.Add(candidate);
        }

        return placeableCargoCandidates;
    }

    private static List<CargoRowPlan> BuildCargoRowPlans(
        IReadOnlyList<CargoLayoutCandidate> cargoCandidates,
        double rowStartMinX,
        double rowMaxX,
        double tolerance)
    {
        var rows = new List<CargoRowPlan>();
        if (cargoCandidates.Count == 0)
        {
            return rows;
        }

        CargoRowPlan? currentRow = new CargoRowPlan();
        var currentX = rowStartMinX;

        foreach (var candidate in cargoCandidates)
        {
            // A new row starts when the next item would pass rowMaxX plus the tolerance. Example:
            // with start 0, max 5000 and items 2000 wide, the third would end at 4300 + 2000 =
            // 6300, so it opens a new row. A row is never empty, so an item wider than the range
            // gets a row of its own and runs past the maximum.
            if (currentRow.Candidates.Count > 0 && currentX + candidate.SpanX > rowMaxX + tolerance)
            {
                rows.Add(currentRow);
                currentRow = new CargoRowPlan();
                currentX = rowStartMinX;
            }

            currentRow.Candidates.Add(candidate);
            currentRow.MaxCargoSpanY = Math.Max(currentRow.MaxCargoSpanY, candidate.SpanY);
            currentX += candidate.SpanX + SideBySideGapMm;
        }

        if (currentRow.Candidates.Count > 0)
        {
            rows.Add(currentRow);
        }

        return rows;
    }

    /// <summary>
    /// Row being built; MaxCargoSpanY starts at 0 and grows to the tallest item added.
    /// </summary>
    private sealed class CargoRowPlan
    {
        public double MaxCargoSpanY { get; set; }

        // Keep row candidates ordered exactly as the caller provides them.
        public List<CargoLayoutCandidate> Candidates { get; } = [];
    }

    /// <summary>
    /// Result for one section, including the lowest row min Y that fixes where the next section
    /// starts.
    /// </summary>
    private sealed class CargoSectionRowLayout
    {
        public CargoSectionRowLayout(
            IReadOnlyList<CargoRowPlacement> placements,
            bool hasRows,
            double lowestRowMinY)
        {
            Placements = placements;
            HasRows = hasRows;
            LowestRowMinY = lowestRowMinY;
        }

        public IReadOnlyList<CargoRowPlacement> Placements { get; }

        public bool HasRows { get; }

        public double LowestRowMinY { get; }

        public static CargoSectionRowLayout Empty(double firstRowMaxY)
        {
            return new CargoSectionRowLayout([], hasRows: false, firstRowMaxY);
        }
    }
}
