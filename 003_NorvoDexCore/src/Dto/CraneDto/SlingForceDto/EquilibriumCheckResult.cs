/*
 * Result of one equilibrium check: the level name, its residual force and moment, a balanced flag
 * and a warning text.
 */
namespace NorvoDex.Core.Dto.CraneDto.SlingForceDto;

public readonly struct EquilibriumCheckResult
{
    public EquilibriumCheckResult(
        string levelName,
        EquilibriumResidual residual,
        bool isBalanced,
        string warning)
    {
        LevelName = levelName;
        Residual = residual;
        IsBalanced = isBalanced;
        Warning = warning;
    }

    public string LevelName { get; }
    public EquilibriumResidual Residual { get; }
    public bool IsBalanced { get; }
    public string Warning { get; }
}
