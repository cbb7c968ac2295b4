using Rhino;
using Rhino.Commands;

namespace NorvoDex.Rhino.Service.Abstraction;

/// <summary>
/// Applies the fixed layer, hide, and lock state for Stowage Layout.
/// </summary>
public interface ICargoLayerVisibilityService
{
    /// <summary>
    /// Shows only the required Layout layers and locks Outline, Cargo, Covers, and Decks.
    /// </summary>
    /// <param name="doc">The active Rhino document.</param>
    /// <returns>The operation result.</returns>
    Result ApplyToStowageLayout(RhinoDoc doc);
}
