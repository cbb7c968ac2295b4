/*
 * Lashing workflow steps, with explicit values 0 to 4.
 */
namespace NorvoDex.Core.Dto.WorkflowDto;

public enum CargoLashingWorkflowKind
{
    CreateLashingPoints = 0,
    InsertHeb = 1,
    InsertStopper = 2,
    InsertChains = 3,
    CreateLashing = 4
}
