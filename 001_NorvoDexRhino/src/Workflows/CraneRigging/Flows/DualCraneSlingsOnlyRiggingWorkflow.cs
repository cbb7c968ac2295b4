/*
 * Holds the ordered step sequence for dual-crane rigging with slings alone. It is the dual-crane
 * one-spreader list without spreader-block resolution, top-spreader placement or spreader
 * shackles. It keeps crane hook assignment and ends with cargo shackles.
 */
using System.Collections.Generic;
using NorvoDex.Rhino.Workflows.CraneRigging.Steps;

namespace NorvoDex.Rhino.Workflows.CraneRigging.Flows;

public sealed class DualCraneSlingsOnlyRiggingWorkflow : ICraneRiggingWorkflow
{
    /// <summary>
    /// A single static array shared by every instance; Steps hands out this same object.
    /// </summary>
    private static readonly IReadOnlyList<ICraneRiggingWorkflowStep> StepList = new ICraneRiggingWorkflowStep[]
    {
        new ValidateRiggingInputStep(),
        new ClearExistingRiggingStep(),
        new CaptureCargoOriginStep(),
        new ResolveCargoGeometryStep(),
        new CalculateRiggingGeometryStep(),
        new ResolveCraneHookAssignmentStep(),
        new CalculateSlingForcesStep(),
        new AdjustCraneToHookPointStep(),
        new PlaceCraneHookStep(),
        new DrawJibToHookLineStep(),
        new DrawRiggingStep(),
        new DrawSlingForceMarksStep(),
        new PlaceCargoShacklesStep()
    };

    public string Name => "DualCrane.SlingsOnly.CreateRigging";
    public NorvoDex.Core.Constants.RiggingType? RiggingType => Core.Constants.RiggingType.SlingsOnly;
    public IReadOnlyList<ICraneRiggingWorkflowStep> Steps => StepList;
}
