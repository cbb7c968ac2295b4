/*
 * Keeps the user's settings in one JSON file under the roaming application data folder, with an
 * in-memory copy guarded by one lock. The file is read at construction and on Reload, and a
 * missing or unreadable file gives default settings. Save writes a normalized copy to a temporary
 * file, then replaces or moves it into place, and updates memory only after that succeeds. Current
 * and Reload return clones, so changing a returned object never alters the service state.
 */
using NorvoDex.Core.Dto.UserSettingDto;
using NorvoDex.Core.Utils;
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Rhino.Utils;
using System;
using System.IO;
using System.Text;

namespace NorvoDex.Plugin.Services
{
    /// <summary>
    /// Owns the single JSON settings file stored under the user's application data.
    /// Inputs and outputs are Core settings DTOs; invalid files fall back to built-in defaults.
    /// </summary>
    public sealed class UserSettingsService : IUserSettingsService
    {
        /// <summary>
        /// Serializes Current, Reload and Save, so a save and a reload cannot interleave their file
        /// access or their update of _current.
        /// </summary>
        private readonly object _syncRoot = new();
        private readonly string _settingsFilePath;
        private UserSettings _current;

        /// <summary>
        /// Initializes the user-settings JSON service with the plugin's default file location.
        /// Inputs are the current-user application data environment; output is a loaded settings service.
        /// </summary>
        public UserSettingsService() : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "NorvoDex",
            "NorvoDexSettings.json"))
        {
        }

        internal UserSettingsService(string settingsFilePath)
        {
            if (string.IsNullOrWhiteSpace(settingsFilePath))
            {
                throw new ArgumentException("Settings file path is required.");
            }

            _settingsFilePath = settingsFilePath;
            // Loading here means a bad file is logged once at creation, and defaults are used
            // until Reload or Save.
            _current = LoadCore();
        }

        /// <summary>
        /// Gets a defensive clone of the currently loaded or last saved user settings.
        /// Output is the current settings without exposing mutable service state.
        /// </summary>
        public UserSettings Current
        {
            get
            {
                lock (_syncRoot)
                {
                    return Clone(_current);
                }
            }
        }

        public UserSettings Reload()
        {
            lock (_syncRoot)
            {
                _current = LoadCore();
                return Clone(_current);
            }
        }

        public bool Save(UserSettings settings)
        {
            if (settings is null)
            {
                return false;
            }

            lock (_syncRoot)
            {
                string temporaryFilePath = null;
                try
                {
                    // The caller's object is cloned before Normalize, so normalizing does not
                    // change the settings passed in.
                    var normalized = Normalize(Clone(settings));
                    var settingsFilePath = _settingsFilePath;
                    var directoryPath = Path.GetDirectoryName(settingsFilePath);
                    if (string.IsNullOrWhiteSpace(directoryPath))
                    {
                        throw new InvalidOperationException("User settings path has no parent directory.");
                    }

                    Directory.CreateDirectory(directoryPath);
                    // A fresh GUID name in the same directory as the target keeps the final step a
                    // rename within one folder and avoids clashing with leftover temporary files.
                    temporaryFilePath = Path.Combine(
                        directoryPath,
                        $"{Path.GetFileName(settingsFilePath)}.{Guid.NewGuid():N}.tmp");

                    File.WriteAllText(temporaryFilePath, ObjectMapper.Serialize(normalized, true), new UTF8Encoding(false));
                    if (File.Exists(settingsFilePath))
                    {
                        // Replace swaps the new file in and keeps the previous one as a .bak file.
                        // Passing true ignores metadata merge errors, so they do not abort the
                        // save.
                        File.Replace(temporaryFilePath, settingsFilePath, settingsFilePath + ".bak", true);
                    }
                    else
                    {
                        File.Move(temporaryFilePath, settingsFilePath);
                    }
                    // Clearing the path marks the temporary file as consumed, so the finally block
                    // does not try to delete it.
                    temporaryFilePath = null;

                    // Memory changes only after the file is in place. On any failure, _current
                    // keeps its old value and false is returned.
                    _current = normalized;
                    return true;
                }
                catch (Exception exception)
                {
                    Logger.Error("Failed to save user settings.", exception, false);
                    return false;
                }
                finally
                {
                    if (!string.IsNullOrWhiteSpace(temporaryFilePath) && File.Exists(temporaryFilePath))
                    {
                        try
                        {
                            File.Delete(temporaryFilePath);
                        }
                        catch
                        {
                            // The original settings file remains authoritative; the next save creates a new temporary file.
                        }
                    }
                }
            }
        }

        private UserSettings LoadCore()
        {
            var settingsFilePath = _settingsFilePath;
            // A missing file is not logged. It yields a plain new UserSettings object without
            // going through Normalize.
            if (!File.Exists(settingsFilePath))
            {
                return new UserSettings();
            }

            try
            {
                // A JSON null deserializes to null and is replaced by a new object. Normalize then
                // fills any missing sections.
                return Normalize(ObjectMapper.Deserialize<UserSettings>(File.ReadAllText(settingsFilePath)) ?? new UserSettings());
            }
            catch (Exception exception)
            {
                Logger.Error("Failed to load user settings. Built-in defaults will be used.", exception, false);
                return new UserSettings();
            }
        }

        private static UserSettings Clone(UserSettings settings)
        {
            return ObjectMapper.Deserialize<UserSettings>(ObjectMapper.Serialize(settings, false));
        }

        /// <summary>
        /// Stamps schema version 2 and replaces a null ProfileInfo or ProjectDirectory with an
        /// empty object. The settings are changed in place and the same instance is returned.
        /// </summary>
        private static UserSettings Normalize(UserSettings settings)
        {
            // Version 2 is the current JSON representation.
            settings.SchemaVersion = 2;
            settings.ProfileInfo ??= new UserProfileInfo();
            settings.ProjectDirectory ??= new ProjectDirectorySettings();
            return settings;
        }
    }
}
