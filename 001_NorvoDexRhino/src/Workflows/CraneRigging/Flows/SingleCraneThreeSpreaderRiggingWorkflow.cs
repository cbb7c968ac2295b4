/*
 * Holds the ordered step sequence for single-crane rigging with three spreaders. Both spreader
 * blocks are resolved before geometry, and sling forces are calculated without a hook-assignment
 * step. The top spreader is placed before the lower spreaders, then come lines, force marks, cargo
 * shackles and spreader shackles.
 */
namespace NorvoDex.Rhino.Workflows.CraneRigging.Flows;

using System.Collections.Generic;
using NorvoDex.Rhino.Workflows.CraneRigging.Steps;

public sealed class SingleCraneThreeSpreaderRiggingWorkflow : ICraneRiggingWorkflow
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

    public string Name => "SingleCrane.ThreeSpreader.CreateRigging";
    /// <summary>
    /// RiggingType.ThreeSpreaders is shared with the dual-crane variant; only Name differs.
    /// </summary>
    public NorvoDex.Core.Constants.RiggingType? RiggingType => Core.Constants.RiggingType.ThreeSpreaders;
    public IReadOnlyList<ICraneRiggingWorkflowStep> Steps => StepList;
}
