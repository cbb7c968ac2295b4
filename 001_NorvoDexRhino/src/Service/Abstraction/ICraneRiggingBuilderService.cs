/*
 * Declares creating rigging for one cargo across a list of crane ids, and clearing rigging from a
 * document; both return a success flag with an error message.
 */
using System;
using System.Collections.Generic;
using NorvoDex.Core.Dto.CraneDto;
using Rhino;

namespace NorvoDex.Rhino.Service.Abstraction;

public interface ICraneRiggingBuilderService
{
    (bool success, string errorMessage) CreateRigging(
        RhinoDoc doc,
        Guid cargoId,
        IReadOnlyList<int> craneIds,
        RiggingInput input);

    (bool success, string errorMessage) ClearRigging(RhinoDoc doc);
}
