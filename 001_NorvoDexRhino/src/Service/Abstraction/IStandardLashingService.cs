/*
 * Declares upserts of Hebs, stoppers and lashings. Each takes the document, the target cargo ids,
 * a chosen option or pattern, a direction and a count, and returns a lashing workflow execution
 * result.
 */
using System;
using System.Collections.Generic;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.LashingDto;
using NorvoDex.Core.Dto.WorkflowDto;
using Rhino;

namespace NorvoDex.Rhino.Service.Abstraction;

public interface IStandardLashingService
{
    LashingWorkflowExecutionResult UpsertHebs(
        RhinoDoc doc,
        IEnumerable<Guid> targetCargoIds,
        HebOptionItem selectedHebOption,
        StandardCargoHebDirection selectedHebDirection,
        int selectedHebQuantityPerSide);

    LashingWorkflowExecutionResult UpsertStoppers(
        RhinoDoc doc,
        IEnumerable<Guid> targetCargoIds,
        StopperOptionItem selectedStopperOption,
        StandardCargoStopperDirection selectedStopperDirection,
        int selectedStopperQuantityPerSide);

    /// <summary>
    /// Unlike the other two, this one takes a pattern instead of an option item, and a lashing
    /// number instead of a per-side quantity.
    /// </summary>
    LashingWorkflowExecutionResult UpsertLashings(
        RhinoDoc doc,
        IEnumerable<Guid> targetCargoIds,
        StandardCargoLashingPattern selectedLashingPattern,
        StandardCargoLashingDirection selectedLashingDirection,
        int selectedLashingNumber);
}
