/*
 * Resolves a picked height against deck heights; the result may be null.
 */
namespace NorvoDex.Core.Service.Abstraction;

public interface IDeckHeightResolver
{
    double? Resolve(IEnumerable<double> deckHeights, double pickedHeight);
}
