/*
 * Picks a new workflow instance from the workflow kind, the crane count and the input's rigging
 * type. ClearRigging wins whatever the count or input. CreateRigging is handled for one or two
 * cranes with slings only or with one, two or three spreaders. Any other combination, such as
 * three cranes, returns null, and callers must check for that before running.
 */
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Rhino.Workflows.CraneRigging.Flows;

namespace NorvoDex.Rhino.Workflows.CraneRigging;

/// <summary>
/// Creates the workflow implementation for the current rigging request.
/// </summary>
public static class CraneRiggingWorkflowFactory
{
    public static ICraneRiggingWorkflow? Create(CraneRiggingWorkflowKind kind, int craneCount, RiggingInput input)
    {
        // This branch is tested first and does not read input, so a clear request succeeds even
        // when input is null.
        if (kind == CraneRiggingWorkflowKind.ClearRigging)
            return new ClearRiggingWorkflow();

        // Every CreateRigging branch reads input.RiggingType, so input must be non-null here; for
        // example, CreateRigging with craneCount 2 and TwoSpreaders returns
        // DualCraneTwoSpreaderRiggingWorkflow.
        if (kind == CraneRiggingWorkflowKind.CreateRigging && craneCount == 1 && input.RiggingType == Core.Constants.RiggingType.SlingsOnly)
            return new SingleCraneSlingsOnlyRiggingWorkflow();

        if (kind == CraneRiggingWorkflowKind.CreateRigging && craneCount == 1 && input.RiggingType == Core.Constants.RiggingType.OneSpreader)
            return new SingleCraneOneSpreaderRiggingWorkflow();

        if (kind == CraneRiggingWorkflowKind.CreateRigging && craneCount == 1 && input.RiggingType == Core.Constants.RiggingType.ThreeSpreaders)
            return new SingleCraneThreeSpreaderRiggingWorkflow();

        if (kind == CraneRiggingWorkflowKind.CreateRigging && craneCount == 1 && input.RiggingType == Core.Constants.RiggingType.TwoSpreaders)
            return new SingleCraneTwoSpreaderRiggingWorkflow();

        if (kind == CraneRiggingWorkflowKind.CreateRigging && craneCount == 2 && input.RiggingType == Core.Constants.RiggingType.SlingsOnly)
            return new DualCraneSlingsOnlyRiggingWorkflow();

        if (kind == CraneRiggingWorkflowKind.CreateRigging && craneCount == 2 && input.RiggingType == Core.Constants.RiggingType.OneSpreader)
            return new DualCraneOneSpreaderRiggingWorkflow();

        if (kind == CraneRiggingWorkflowKind.CreateRigging && craneCount == 2 && input.RiggingType == Core.Constants.RiggingType.TwoSpreaders)
            return new DualCraneTwoSpreaderRiggingWorkflow();

        if (kind == CraneRiggingWorkflowKind.CreateRigging && craneCount == 2 && input.RiggingType == Core.Constants.RiggingType.ThreeSpreaders)
            return new DualCraneThreeSpreaderRiggingWorkflow();

        // Unmatched combinations return null, as the nullable return type allows.
        return null!;
    }
}
