/*
 * Reasons a sling tension calculation fails; None means no error.
 */
namespace NorvoDex.Core.Dto.CraneDto.SlingForceDto;

public enum SlingTensionCalculationError
{
    None,
    InvalidVerticalReaction,
    InvalidDirection,
    NotUpward,
}
