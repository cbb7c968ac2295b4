/*
 * Holds the shortest ordered step sequence, for single-crane rigging with slings only. It has no
 * spreader steps and no crane hook assignment, and it ends with cargo shackles after the rigging
 * lines and force marks are drawn.
 */
using System.Collections.Generic;
using NorvoDex.Rhino.Workflows.CraneRigging.Steps;

namespace NorvoDex.Rhino.Workflows.CraneRigging.Flows;

public sealed class SingleCraneSlingsOnlyRiggingWorkflow : ICraneRiggingWorkflow
{
    /// <summary>
    /// Twelve steps, one fewer than the dual-crane slings-only list.
    /// </summary>
    private static readonly IReadOnlyList<ICraneRiggingWorkflowStep> StepList = new ICraneRiggingWorkflowStep[]
    {
        new ValidateRiggingInputStep(),
        new ClearExistingRiggingStep(),
        new CaptureCargoOriginStep(),
        new ResolveCargoGeometryStep(),
        new CalculateRiggingGeometryStep(),
        new CalculateSlingForcesStep(),
        new AdjustCraneToHookPointStep(),
        new PlaceCraneHookStep(),
        new DrawJibToHookLineStep(),
        new DrawRiggingStep(),
        new DrawSlingForceMarksStep(),
        new PlaceCargoShacklesStep()
    };

    public string Name => "SingleCrane.SlingsOnly.CreateRigging";
    public NorvoDex.Core.Constants.RiggingType? RiggingType => Core.Constants.RiggingType.SlingsOnly;
    public IReadOnlyList<ICraneRiggingWorkflowStep> Steps => StepList;
}
