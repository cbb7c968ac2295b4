/*
 * Declares a named lashing workflow tied to one cargo type, made of an ordered list of steps.
 */
using System.Collections.Generic;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.WorkflowDto;

namespace NorvoDex.Rhino.Workflows.Lashing;

public interface ICargoLashingWorkflow
{
    string Name { get; }

    CargoType CargoType { get; }

    IReadOnlyList<ICargoLashingWorkflowStep> Steps { get; }
}
