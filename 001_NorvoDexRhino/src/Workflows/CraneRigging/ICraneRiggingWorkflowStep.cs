/*
 * Declares a named rigging step that runs against a workflow context and returns a step result.
 */
using NorvoDex.Core.Dto.WorkflowDto;

namespace NorvoDex.Rhino.Workflows.CraneRigging;

public interface ICraneRiggingWorkflowStep
{
    string Name { get; }

    CraneRiggingStepResult Execute(CraneRiggingWorkflowContext context);
}
