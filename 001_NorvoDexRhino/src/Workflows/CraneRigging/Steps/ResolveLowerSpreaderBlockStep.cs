/*
 * Resolves the lower spreader block from Input.CraneSpreader and builds its rigging data. The
 * block definition is linked onto the rigging layer and measured by its bounding box.
 * SpreaderRiggingDataResolver then builds the data, and the result goes into
 * "LowerSpreaderDefinitionIndex" and "LowerSpreaderRiggingData". Both keys are written only after
 * every check passes, so a failure leaves neither in the state.
 */
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Rhino.Utils;
using NorvoDex.Rhino.Workflows.CraneRigging.StepHelper;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Workflows.CraneRigging.Steps;

public sealed class ResolveLowerSpreaderBlockStep : ICraneRiggingWorkflowStep
{
    public string Name => "ResolveLowerSpreaderBlock";

    public CraneRiggingStepResult Execute(CraneRiggingWorkflowContext context)
    {
        var selection = context.Input.CraneSpreader;
        if (selection == null)
            return CraneRiggingStepResult.Fail("No lower spreader selected.");

        if (!BlockUtils.TryResolveLinkedBlockDefinition(
                context.Doc,
                selection.Folder,
                selection.BlockName,
                selection.BlockFileName,
                context.LayerContext.RiggingLayer,
                out var lowerDef,
                out string? error))
            return CraneRiggingStepResult.Fail(error ?? "Failed to resolve lower spreader block definition.");

        if (lowerDef == null)
            return CraneRiggingStepResult.Fail("Lower spreader block definition is null.");

        // The box of the block definition supplies the spreader's length, height and centre X for
        // the offset calculation.
        var lowerSpreaderBoundingBox = BlockUtils.GetBoundingBoxBlockDefinition(lowerDef);
        if (!lowerSpreaderBoundingBox.IsValid)
            return CraneRiggingStepResult.Fail("Invalid lower spreader block bounding box.");

        var riggingData = SpreaderRiggingDataResolver.Build(
            context,
            selection,
            lowerSpreaderBoundingBox,
            out var dataError);
        // IsNullOrEmpty is used because the resolver reports success with an empty string rather
        // than null.
        if (!string.IsNullOrEmpty(dataError))
            return CraneRiggingStepResult.Fail(dataError);

        context.SetState("LowerSpreaderDefinitionIndex", lowerDef.Index);
        context.SetState("LowerSpreaderRiggingData", riggingData);
        return CraneRiggingStepResult.Ok();
    }
}
