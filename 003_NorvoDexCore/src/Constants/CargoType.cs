/*
 * Cargo kinds; Standard, as value 0, is the default.
 */
namespace NorvoDex.Core.Constants;

public enum CargoType
{
    Standard,
    Pipe,
    TowerSection
}
