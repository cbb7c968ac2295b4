/*
 * Turns a cargo's centre of gravity into integer position codes. The longitudinal code is a step
 * from 1 to 11, taken from X along the vessel's X extent. The vertical code runs from 1 to 4 and
 * compares Z with the first and last deck heights. Each calculation has a public Can... check, and
 * when that check fails it returns its default code instead.
 */
namespace NorvoDex.Core.Service.Cargo;

public static class CargoLashingPositionCalculator
{
    public const int DefaultVerticalPosition = 1;
    public const int DefaultLongitudinalPosition = 10;
    public const int DeckHighPosition = 1;
    public const int DeckLowPosition = 2;
    public const int TweenDeckPosition = 3;
    public const int LowerHoldPosition = 4;

    public const int LongitudinalPositionStepCount = 10;

    private const double Tolerance = 2.3283064365386963e-10;

    public static int CalculateLongitudinalPosition(double vesselMinX, double vesselMaxX, double cargoCogX)
    {
        if (!CanCalculateLongitudinalPosition(vesselMinX, vesselMaxX, cargoCogX))
        {
            return DefaultLongitudinalPosition;
        }

        // The X position is scaled to 0–1 across the vessel and clamped, then turned into one of
        // 11 steps. Example: min 0, max 100 and cog 37 give 0.37 → 3.7 → 4 → code 5. Min gives 1,
        // max gives 11, and 0.25 rounds away from zero, 2.5 → 3 → code 4.
        var normalizedPosition = (cargoCogX - vesselMinX) / (vesselMaxX - vesselMinX);
        normalizedPosition = Math.Max(0d, Math.Min(1d, normalizedPosition));

        return ((int)Math.Round(normalizedPosition * LongitudinalPositionStepCount, MidpointRounding.AwayFromZero)) + 1;
    }

    public static bool CanCalculateLongitudinalPosition(double vesselMinX, double vesselMaxX, double cargoCogX)
    {
        // The vessel extent must be wider than Tolerance, and the COG must lie inside it, ends
        // included.
        return vesselMaxX - vesselMinX > Tolerance
               && cargoCogX >= vesselMinX
               && cargoCogX <= vesselMaxX;
    }

    public static int CalculateVerticalPosition(IReadOnlyList<double> deckHeights, double cargoCogZ)
    {
        if (!CanCalculateVerticalPosition(deckHeights))
        {
            return DefaultVerticalPosition;
        }

        // Only the first and last entries are read: the last is taken as the high deck and the
        // first as the low one. Middle entries are ignored.
        var deckHighZ = deckHeights[^1];
        var deckLowZ = deckHeights[0];
        var tweenDeckZ = (deckHighZ + deckLowZ) / 2d;
        // Levels are tested from the top down, and the first level the COG reaches wins. Example:
        // deck heights [0, 10] give tween level 5. Then z 11.5 → 1, z 10.5 → 2, z 7 → 3, z 2 → 4,
        // and z −1 falls through to 4.
        var thresholds = new[]
        {
            (Level: deckHighZ + 1d, Position: DeckHighPosition),
            (Level: deckHighZ, Position: DeckLowPosition),
            (Level: tweenDeckZ, Position: TweenDeckPosition),
            (Level: deckLowZ, Position: LowerHoldPosition)
        };

        foreach (var threshold in thresholds)
        {
            if (cargoCogZ >= threshold.Level)
            {
                return threshold.Position;
            }
        }

        return LowerHoldPosition;
    }

    public static bool CanCalculateVerticalPosition(IReadOnlyList<double>? deckHeights)
    {
        // Null or fewer than two heights makes CalculateVerticalPosition return the default code
        // 1.
        return deckHeights != null && deckHeights.Count >= 2;
    }
}
