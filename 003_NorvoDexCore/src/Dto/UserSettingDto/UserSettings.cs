/*
 * Top-level user settings holding a schema version, a profile and a project directory. Each nested
 * object is created at construction, so none of them starts null.
 */
namespace NorvoDex.Core.Dto.UserSettingDto;

public sealed class UserSettings
{
    public const int CurrentSchemaVersion = 2;

    /// <summary>
    /// New instances start at CurrentSchemaVersion, which is 2; a loaded value can differ from it.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    public UserProfileInfo ProfileInfo { get; set; } = new();

    public ProjectDirectorySettings ProjectDirectory { get; set; } = new();
}
