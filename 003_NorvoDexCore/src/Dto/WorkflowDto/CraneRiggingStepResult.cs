/*
 * Reports whether a crane rigging step succeeded, with a message. Instances come only from Ok or
 * Fail, and a null message is stored as empty.
 */
namespace NorvoDex.Core.Dto.WorkflowDto;

public sealed class CraneRiggingStepResult
{
    private CraneRiggingStepResult(bool success, string message)
    {
        Success = success;
        Message = message ?? string.Empty;
    }

    public bool Success { get; }

    public string Message { get; }

    public static CraneRiggingStepResult Ok(string message = null)
    {
        return new CraneRiggingStepResult(true, message);
    }

    public static CraneRiggingStepResult Fail(string message)
    {
        return new CraneRiggingStepResult(false, message);
    }
}
