/*
 * Declares a named crane rigging workflow as an ordered list of steps, with an optional rigging
 * type.
 */
using System.Collections.Generic;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.WorkflowDto;

namespace NorvoDex.Rhino.Workflows.CraneRigging;

public interface ICraneRiggingWorkflow
{
    string Name { get; }

    RiggingType? RiggingType { get; }

    IReadOnlyList<ICraneRiggingWorkflowStep> Steps { get; }
}
