/*
 * Classifies a cover by the start of its name, ignoring case and all whitespace. The tests run in
 * this order: TD or Tweendeck, then HC or Hatch, then GantryCrane. Anything else, including a
 * blank name, returns false with the type left as All.
 */
using NorvoDex.Core.Constants;

namespace NorvoDex.Core.Service.Cover;

public static class CoverTypeResolver
{
    public static bool TryResolve(string name, out CoverType coverType)
    {
        // All is the value left in the out parameter on every failed match.
        coverType = CoverType.All;
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        // Removing all whitespace lets "Tween deck 2" match "Tweendeck" and "Gantry Crane" match
        // "GantryCrane".
        var normalized = new string(name.Where(character => !char.IsWhiteSpace(character)).ToArray());
        // Order matters: a name such as "TD Hatch" becomes TweenDeck, because the TD test runs
        // before the hatch test.
        if (StartsWith(normalized, "TD") || StartsWith(normalized, "Tweendeck"))
        {
            coverType = CoverType.TweenDeck;
            return true;
        }

        if (StartsWith(normalized, "HC") || StartsWith(normalized, "Hatch"))
        {
            coverType = CoverType.HatchCover;
            return true;
        }

        if (StartsWith(normalized, "GantryCrane"))
        {
            coverType = CoverType.GantryCrane;
            return true;
        }

        return false;
    }

    private static bool StartsWith(string value, string prefix)
    {
        return value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}
