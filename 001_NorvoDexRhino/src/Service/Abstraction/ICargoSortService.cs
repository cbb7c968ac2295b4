/*
 * Single-method contract that lays out document cargo from an ordered sequence of visible cargo
 * plus the full cargo list, redrawing by default.
 */
using NorvoDex.Core.Models.Cargo;
using Rhino;
using System.Collections.Generic;

namespace NorvoDex.Rhino.Service.Abstraction;

public interface ICargoSortService
{
    void ApplyLayout(
        RhinoDoc doc,
        IReadOnlyList<SpecialCargo> visibleCargoSequence,
        IReadOnlyList<SpecialCargo> allCargoItems,
        bool isRedraw = true);
}
