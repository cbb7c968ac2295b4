using NorvoDex.Core.Service.Cargo;

namespace NorvoDex.Rhino.Utils.CargoUtils;

/// <summary>
/// The vertical positions <see cref="CargoUtils.GetVerticalPosition"/> returns that lie above the
/// upper deck: Deck is a COG at least one metre above it, Hatch a COG within that metre.
/// </summary>
public enum VerticalCargoPosition
{
    Deck = CargoLashingPositionCalculator.DeckHighPosition,
    Hatch = CargoLashingPositionCalculator.DeckLowPosition
}
