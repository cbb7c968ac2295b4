/*
 * Success-or-failure outcome of a crane action with a message; the setters are private, so only Ok
 * and Fail create values.
 */
namespace NorvoDex.Core.Dto.CraneDto;

public sealed class CraneActionResult
{
    public bool Success { get; private set; }

    public static CraneActionResult Ok(string message) => new() { Success = true, Message = message };
    public static CraneActionResult Fail(string message) => new() { Success = false, Message = message };

    public string Message { get; private set; } = string.Empty;
}
