/*
 * Crane rigging actions: create (0) or clear (1) the rigging.
 */
namespace NorvoDex.Core.Dto.WorkflowDto;

public enum CraneRiggingWorkflowKind
{
    CreateRigging = 0,
    ClearRigging = 1
}
