/*
 * Holds the ordered step sequence for dual-crane rigging with three spreaders, the longest list.
 * Both the spreader block and the lower spreader block are resolved before geometry is calculated.
 * The top spreader is placed before the lower spreaders, followed by lines, force marks and both
 * kinds of shackles.
 */
namespace NorvoDex.Rhino.Workflows.CraneRigging.Flows;

using System.Collections.Generic;
using NorvoDex.Rhino.Workflows.CraneRigging.Steps;

public sealed class DualCraneThreeSpreaderRiggingWorkflow : ICraneRiggingWorkflow
{
    private static readonly IReadOnlyList<ICraneRiggingWorkflowStep> StepList = new ICraneRiggingWorkflowStep[]
    {
        new ValidateRiggingInputStep(),
        new ClearExistingRiggingStep(),
        new CaptureCargoOriginStep(),
        new ResolveCargoGeometryStep(),
        new ResolveSpreaderBlockStep(),
        new ResolveLowerSpreaderBlockStep(),
        new CalculateRiggingGeometryStep(),
        new ResolveCraneHookAssignmentStep(),
        new CalculateSlingForcesStep(),
        new AdjustCraneToHookPointStep(),
        new PlaceCraneHookStep(),
        new PlaceTopSpreaderStep(),
        new PlaceLowerSpreadersStep(),
        new DrawJibToHookLineStep(),
        new DrawRiggingStep(),
        new DrawSlingForceMarksStep(),
        new PlaceCargoShacklesStep(),
        new PlaceSpreaderShacklesStep()
    };

    public string Name => "DualCrane.ThreeSpreader.CreateRigging";
    /// <summary>
    /// Name, not RiggingType, separates this from the single-crane three-spreader workflow.
    /// </summary>
    public NorvoDex.Core.Constants.RiggingType? RiggingType => Core.Constants.RiggingType.ThreeSpreaders;
    public IReadOnlyList<ICraneRiggingWorkflowStep> Steps => StepList;
}
