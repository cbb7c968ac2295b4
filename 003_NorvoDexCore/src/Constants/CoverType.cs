/*
 * Cover kinds to choose from, with All as default value 0.
 */
namespace NorvoDex.Core.Constants;

public enum CoverType
{
    All,
    TweenDeck,
    HatchCover,
    GantryCrane
}
