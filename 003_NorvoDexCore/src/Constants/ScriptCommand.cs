/*
 * Script text run as a command, ending with an Enter.
 */
namespace NorvoDex.Core.Constants;

public static class ScriptCommand
{
    public const string CalculateCargoLashingChainAngleScript = "addLashAngle Enter";
}
