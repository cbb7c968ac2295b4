/*
 * Holds the root path for project directories, which is empty until set.
 */
namespace NorvoDex.Core.Dto.UserSettingDto;

public sealed class ProjectDirectorySettings
{
    public string RootPath { get; set; } = string.Empty;
}
