/*
 * Holds the fixed, ordered step sequence for dual-crane rigging with one spreader. It runs input
 * checks and clearing, cargo and spreader-block resolution, then geometry, hook assignment and
 * sling-force calculation. It ends by placing the hook, top spreader, lines, force marks and the
 * cargo and spreader shackles.
 */
namespace NorvoDex.Rhino.Workflows.CraneRigging.Flows;

using System.Collections.Generic;
using NorvoDex.Rhino.Workflows.CraneRigging.Steps;

public sealed class DualCraneOneSpreaderRiggingWorkflow : ICraneRiggingWorkflow
{
    private static readonly IReadOnlyList<ICraneRiggingWorkflowStep> StepList = new ICraneRiggingWorkflowStep[]
    {
        new ValidateRiggingInputStep(),
        new ClearExistingRiggingStep(),
        new CaptureCargoOriginStep(),
        new ResolveCargoGeometryStep(),
        new ResolveSpreaderBlockStep(),
        new CalculateRiggingGeometryStep(),
        new ResolveCraneHookAssignmentStep(),
        new CalculateSlingForcesStep(),
        new AdjustCraneToHookPointStep(),
        new PlaceCraneHookStep(),
        new PlaceTopSpreaderStep(),
        new DrawJibToHookLineStep(),
        new DrawRiggingStep(),
        new DrawSlingForceMarksStep(),
        new PlaceCargoShacklesStep(),
        new PlaceSpreaderShacklesStep()
    };

    public string Name => "DualCrane.OneSpreader.CreateRigging";
    /// <summary>
    /// Same RiggingType as the single-crane one-spreader workflow, so only Name tells the two
    /// apart.
    /// </summary>
    public NorvoDex.Core.Constants.RiggingType? RiggingType => Core.Constants.RiggingType.OneSpreader;
    public IReadOnlyList<ICraneRiggingWorkflowStep> Steps => StepList;
}
