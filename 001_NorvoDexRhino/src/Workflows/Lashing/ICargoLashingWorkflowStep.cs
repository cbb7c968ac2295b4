/*
 * Declares a named lashing step that executes on a workflow context and returns a step result.
 */
using NorvoDex.Core.Dto.WorkflowDto;

namespace NorvoDex.Rhino.Workflows.Lashing;

public interface ICargoLashingWorkflowStep
{
    string Name { get; }

    CargoLashingStepResult Execute(CargoLashingWorkflowContext context);
}
