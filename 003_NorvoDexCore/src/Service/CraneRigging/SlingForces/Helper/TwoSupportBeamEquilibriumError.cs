/*
 * Failures of a two-support beam balance, including a negative reaction.
 */
namespace NorvoDex.Core.Service.CraneRigging.SlingForces.Helper;

public enum TwoSupportBeamEquilibriumError
{
    None,
    InvalidLoad,
    InvalidBeamLength,
    NegativeReaction,
}
