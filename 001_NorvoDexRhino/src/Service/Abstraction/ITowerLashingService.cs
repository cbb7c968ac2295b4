/*
 * Declares lashing upserts for lashing points, Hebs, stoppers and chains. Each takes the document
 * and the target cargo ids plus counts, and returns a lashing workflow execution result.
 */
using System;
using System.Collections.Generic;
using NorvoDex.Core.Dto.LashingDto;
using NorvoDex.Core.Dto.WorkflowDto;
using Rhino;

namespace NorvoDex.Rhino.Service.Abstraction;

public interface ITowerLashingService
{
    LashingWorkflowExecutionResult UpsertLashingPoints(
        RhinoDoc doc,
        IEnumerable<Guid> targetCargoIds,
        int selectedLashingNumber);

    LashingWorkflowExecutionResult UpsertHebs(
        RhinoDoc doc,
        IEnumerable<Guid> targetCargoIds,
        HebOptionItem selectedHebOption,
        int selectedHebQuantityPerSide);

    LashingWorkflowExecutionResult UpsertStoppers(
        RhinoDoc doc,
        IEnumerable<Guid> targetCargoIds,
        StopperOptionItem selectedStopperOption,
        int selectedStopperQuantityPerSide);

    /// <summary>
    /// Takes separate counts for sliding and tipping chains and no option item, unlike the Heb and
    /// stopper upserts.
    /// </summary>
    LashingWorkflowExecutionResult UpsertChains(
        RhinoDoc doc,
        IEnumerable<Guid> targetCargoIds,
        int selectedSlidingChainQuantity,
        int selectedTippingChainQuantity);
}
