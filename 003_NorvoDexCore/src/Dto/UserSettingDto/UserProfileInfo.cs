/*
 * A user's name and job id, both empty strings by default.
 */
namespace NorvoDex.Core.Dto.UserSettingDto;

public sealed class UserProfileInfo
{
    public string Name { get; set; } = string.Empty;

    public string JobId { get; set; } = string.Empty;
}
