/*
 * Describes the clear-rigging workflow as a name, no rigging type and one static step list shared
 * by every instance, so Steps returns the same two step objects each time.
 */
using NorvoDex.Core.Constants;
using NorvoDex.Rhino.Workflows.CraneRigging.Steps;
using System.Collections.Generic;

namespace NorvoDex.Rhino.Workflows.CraneRigging.Flows;

public sealed class ClearRiggingWorkflow : ICraneRiggingWorkflow
{
    /// <summary>
    /// Restores the cargo origin before the existing rigging is cleared.
    /// </summary>
    private static readonly IReadOnlyList<ICraneRiggingWorkflowStep> StepList =
    [
        new RestoreCargoOriginStep(),
        new ClearExistingRiggingStep()
    ];

    public string Name => "ClearRigging";
    public RiggingType? RiggingType => null;
    public IReadOnlyList<ICraneRiggingWorkflowStep> Steps => StepList;
}
