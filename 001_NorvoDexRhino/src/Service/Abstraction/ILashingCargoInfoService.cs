/*
 * Declares reads of lashing inputs, chains and stoppers from a cargo Rhino object, each returned
 * as a read-only list of synced lashing data.
 */
using System.Collections.Generic;
using NorvoDex.Core.Dto.LashingDto;
using NorvoDex.Core.Models.Cargo;
using Rhino.DocObjects;


namespace NorvoDex.Rhino.Service.Abstraction;

public interface ILashingCargoInfoService
{
    IReadOnlyList<SyncedLashingData> GetLashingInputs(RhinoObject cargo);
    IReadOnlyList<SyncedLashingData> GetLashingChains(RhinoObject cargo);
    IReadOnlyList<SyncedLashingData> GetLashingStoppers(RhinoObject cargo);
}
