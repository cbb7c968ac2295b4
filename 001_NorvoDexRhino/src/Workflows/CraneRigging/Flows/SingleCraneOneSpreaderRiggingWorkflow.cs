/*
 * Holds the ordered step sequence for single-crane rigging with one spreader. It matches the
 * dual-crane one-spreader list except that ResolveCraneHookAssignmentStep is absent, so sling
 * forces follow geometry calculation directly.
 */
namespace NorvoDex.Rhino.Workflows.CraneRigging.Flows;

using System.Collections.Generic;
using NorvoDex.Rhino.Workflows.CraneRigging.Steps;

public sealed class SingleCraneOneSpreaderRiggingWorkflow : ICraneRiggingWorkflow
{
    private static readonly IReadOnlyList<ICraneRiggingWorkflowStep> StepList = new ICraneRiggingWorkflowStep[]
    {
        new ValidateRiggingInputStep(),
        new ClearExistingRiggingStep(),
        new CaptureCargoOriginStep(),
        new ResolveCargoGeometryStep(),
        new ResolveSpreaderBlockStep(),
        new CalculateRiggingGeometryStep(),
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

    public string Name => "SingleCrane.OneSpreader.CreateRigging";
    /// <summary>
    /// Shares RiggingType.OneSpreader with the dual-crane variant; crane count shows only in Name
    /// and the missing hook-assignment step.
    /// </summary>
    public NorvoDex.Core.Constants.RiggingType? RiggingType => Core.Constants.RiggingType.OneSpreader;
    public IReadOnlyList<ICraneRiggingWorkflowStep> Steps => StepList;
}
