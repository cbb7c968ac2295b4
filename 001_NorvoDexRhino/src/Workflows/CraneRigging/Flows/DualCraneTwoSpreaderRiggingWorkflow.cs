/*
 * Holds the ordered step sequence for dual-crane rigging with two spreaders. Only the lower
 * spreader block is resolved and only lower spreaders are placed, with no top spreader. Hook
 * assignment sits between geometry and sling-force calculation, and spreader shackles still come
 * last.
 */
namespace NorvoDex.Rhino.Workflows.CraneRigging.Flows;

using System.Collections.Generic;
using NorvoDex.Rhino.Workflows.CraneRigging.Steps;

public sealed class DualCraneTwoSpreaderRiggingWorkflow : ICraneRiggingWorkflow
{
    /// <summary>
    /// Shared static array; reordering it changes the order Steps reports for every instance.
    /// </summary>
    private static readonly IReadOnlyList<ICraneRiggingWorkflowStep> StepList = new ICraneRiggingWorkflowStep[]
    {
        new ValidateRiggingInputStep(),
        new ClearExistingRiggingStep(),
        new CaptureCargoOriginStep(),
        new ResolveCargoGeometryStep(),
        new ResolveLowerSpreaderBlockStep(),
        new CalculateRiggingGeometryStep(),
        new ResolveCraneHookAssignmentStep(),
        new CalculateSlingForcesStep(),
        new AdjustCraneToHookPointStep(),
        new PlaceCraneHookStep(),
        new PlaceLowerSpreadersStep(),
        new DrawJibToHookLineStep(),
        new DrawRiggingStep(),
        new DrawSlingForceMarksStep(),
        new PlaceCargoShacklesStep(),
        new PlaceSpreaderShacklesStep()
    };

    public string Name => "DualCrane.TwoSpreader.CreateRigging";
    public NorvoDex.Core.Constants.RiggingType? RiggingType => Core.Constants.RiggingType.TwoSpreaders;
    public IReadOnlyList<ICraneRiggingWorkflowStep> Steps => StepList;
}
