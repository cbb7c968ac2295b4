/*
 * Resolves the top spreader block from Input.TopSpreader in the same way the lower spreader step
 * does, using its own state keys. The definition is linked onto the rigging layer, its bounding
 * box is checked, and SpreaderRiggingDataResolver builds the attachment offsets and shackles.
 * "SpreaderDefinitionIndex" and "TopSpreaderRiggingData" are set only after every check passes.
 */
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Rhino.Utils;
using NorvoDex.Rhino.Workflows.CraneRigging.StepHelper;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Workflows.CraneRigging.Steps;

public sealed class ResolveSpreaderBlockStep : ICraneRiggingWorkflowStep
{
    public string Name => "ResolveSpreaderBlock";

    public CraneRiggingStepResult Execute(CraneRiggingWorkflowContext context)
    {
        var selection = context.Input.TopSpreader;
        if (selection == null)
            return CraneRiggingStepResult.Fail("No top spreader selected.");

        if (!BlockUtils.TryResolveLinkedBlockDefinition(
                context.Doc,
                selection.Folder,
                selection.BlockName,
                selection.BlockFileName,
                context.LayerContext.RiggingLayer,
                out var spDef,
                out string? error))
            return CraneRiggingStepResult.Fail(error ?? "Failed to resolve spreader block definition.");

        if (spDef == null)
            return CraneRiggingStepResult.Fail("Spreader block definition is null.");

        // An invalid box would make the length and offsets meaningless, so the step stops here.
        var topSpreaderBoundingBox = BlockUtils.GetBoundingBoxBlockDefinition(spDef);
        if (!topSpreaderBoundingBox.IsValid)
            return CraneRiggingStepResult.Fail("Invalid spreader block bounding box.");

        var riggingData = SpreaderRiggingDataResolver.Build(
            context,
            selection,
            topSpreaderBoundingBox,
            out var dataError);
        // A shackle lookup or load failure in the resolver fails the whole step, even though
        // partial data was returned.
        if (!string.IsNullOrEmpty(dataError))
            return CraneRiggingStepResult.Fail(dataError);

        context.SetState("SpreaderDefinitionIndex", spDef.Index);
        context.SetState("TopSpreaderRiggingData", riggingData);
        return CraneRiggingStepResult.Ok();
    }
}
