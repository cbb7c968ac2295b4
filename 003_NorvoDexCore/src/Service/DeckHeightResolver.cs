/*
 * Picks the highest deck at or below the picked height, falls back to the lowest deck when every
 * deck is higher, and returns null when no deck is usable.
 */
using NorvoDex.Core.Service.Abstraction;
using NorvoDex.Core.Utils;
using System;
using System.Collections.Generic;

namespace NorvoDex.Core.Service
{
    public sealed class DeckHeightResolver : IDeckHeightResolver
    {
        public double? Resolve(IEnumerable<double> deckHeights, double pickedHeight)
        {
            if (deckHeights is null) throw new ArgumentNullException(nameof(deckHeights));

            return MathUtils.LowerThan(deckHeights, pickedHeight, includeEqual: true);
        }
    }
}
