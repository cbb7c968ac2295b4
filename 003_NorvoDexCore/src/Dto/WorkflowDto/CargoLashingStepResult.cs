/*
 * Reports whether a cargo lashing step succeeded, with a message. Instances come only from Ok or
 * Fail, and a null message is stored as empty.
 */
namespace NorvoDex.Core.Dto.WorkflowDto;

public sealed class CargoLashingStepResult
{
    private CargoLashingStepResult(bool success, string message)
    {
        Success = success;
        Message = message ?? string.Empty;
    }

    public bool Success { get; }

    public string Message { get; }

    public static CargoLashingStepResult Ok(string message = null)
    {
        return new CargoLashingStepResult(true, message);
    }

    public static CargoLashingStepResult Fail(string message)
    {
        return new CargoLashingStepResult(false, message);
    }
}
