/*
 * Creates a new project file by saving the current Rhino document under a path built from several
 * inputs: the configured root directory, the document's project name, the synced planner profile,
 * the vessel type and today's date. Create checks each input in turn and stops at the first one
 * missing. It then takes an exclusive lock file beside the target, confirms the target does not
 * exist yet, and writes the document while the lock is held. Failures are logged through Failure
 * and come back as a tuple with Success false and the message.
 */
using NorvoDex.Core.Dto.UserSettingDto;
using NorvoDex.Core.Service.Abstraction;
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Rhino;
using System;
using System.IO;

namespace NorvoDex.Plugin.Services
{
    /// <summary>
    /// Orchestrates project-file creation from settings, document state, Ellarix naming,
    /// and native Rhino persistence.
    /// Inputs are current settings/projectinfo/profile/ship state, path builder, and a Rhino document.
    /// Output is a result tuple with success flag, saved path, and error text.
    /// </summary>
    public sealed class ProjectCreationService : IProjectCreationService
    {
        private readonly IUserSettingsService _userSettingsService;
        private readonly IProjectSettingService _projectSettingService;
        private readonly IProjectFilePathBuilder _pathBuilder;
        private readonly IDocumentService _documentService;

        public ProjectCreationService(
            IUserSettingsService userSettingsService,
            IProjectSettingService projectSettingService,
            IProjectFilePathBuilder pathBuilder,
            IDocumentService documentService)
        {
            _userSettingsService = userSettingsService;
            _projectSettingService = projectSettingService;
            _pathBuilder = pathBuilder;
            _documentService = documentService;
        }

        public (bool Success, string ProjectFilePath, string ErrorMessage) Create(RhinoDoc doc)
        {
            try
            {
                // A null settings section, a null root or a whitespace-only root all reduce to an
                // empty string, which is rejected just below.
                var projectRoot = _userSettingsService.Current.ProjectDirectory?.RootPath?.Trim() ?? string.Empty;
                if (projectRoot.Length == 0)
                {
                    return Failure("Project directory is not configured. Open Settings > Directory first.");
                }

                if (!Directory.Exists(projectRoot))
                {
                    return Failure("Project directory does not exist or is unavailable: " + projectRoot);
                }

                var project   = _projectSettingService.GetProjectInfo(doc)?.Project ?? string.Empty;
                if (string.IsNullOrWhiteSpace(project))
                {
                    return Failure("Project name is not configured in the current document.");
                }

                var profile   = _projectSettingService.GetUserProfile(doc);
                var planner   = profile?.Name ?? string.Empty;
                if (string.IsNullOrWhiteSpace(planner))
                {
                    return Failure("Planner is not configured in the current document. Sync the profile to the document first.");
                }

                var jobId     = profile?.JobId ?? string.Empty;
                if (string.IsNullOrWhiteSpace(jobId))
                {
                    return Failure("Job-ID is not configured in the current document. Sync the profile to the document first.");
                }

                var shipType  = _documentService.GetShipIdentifier(doc);
                if (string.IsNullOrWhiteSpace(shipType))
                {
                    return Failure("Vessel type is not configured in the current document.");
                }

                // The date passed is the local date with no time part. How it and the other values
                // appear in the file name is decided by the path builder.
                var filePath = _pathBuilder.BuildPath(projectRoot, jobId, shipType, project, DateTime.Today, planner);

                FileStream creationLock;
                try
                {
                    // FileMode.CreateNew fails if the lock file already exists, and FileShare.None
                    // blocks other opens, so only one session at a time can hold the lock for a
                    // given target path. DeleteOnClose removes the lock file when the using block
                    // disposes the stream.
                    creationLock = new FileStream(
                        filePath + ".create.lock",
                        FileMode.CreateNew,
                        FileAccess.ReadWrite,
                        FileShare.None,
                        bufferSize: 1,
                        FileOptions.DeleteOnClose);
                }
                catch (IOException ex) when (IsCreationLockConflict(ex))
                {
                    // Only the lock-conflict error codes land here. Any other IOException falls
                    // through to the outer catch and is reported as a general creation failure.
                    return Failure(
                        "Project creation cancelled: another session is creating this project or its creation lock already exists:\n" +
                        filePath +
                        "\nCheck the project information and try again after creation has finished.",
                        filePath);
                }

                using (creationLock)
                {
                    // This check runs while the lock is held, so two sessions going through this
                    // method cannot both pass it and then write the same file.
                    if (File.Exists(filePath))
                    {
                        return Failure(
                            "Project creation cancelled: the file already exists:\n" +
                            filePath +
                            "\nUse Save command instead!",
                            filePath);
                    }

                    if (!_documentService.WriteFile(doc, filePath))
                    {
                        return Failure("Rhino could not save the document to: " + filePath, filePath);
                    }

                    Logger.Info("Project created: " + filePath, true);
                    return (true, filePath, string.Empty);
                }
            }
            catch (Exception ex)
            {
                return Failure("Project creation failed: " + ex.Message, exception: ex);
            }
        }

        /// <summary>
        /// Takes the Win32 error code from the low 16 bits of HResult. For example, an HResult of
        /// 0x80070050 masks to 0x50, which is 80, the file-exists code CreateNew raises when the
        /// lock file is already there.
        /// </summary>
        private static bool IsCreationLockConflict(IOException exception)
        {
            var error = exception.HResult & 0xFFFF;
            const int ERROR_FILE_EXISTS = 80;
            const int ERROR_SHARING_VIOLATION = 32;
            const int ERROR_ALREADY_EXISTS = 183;

            return error is ERROR_FILE_EXISTS or ERROR_ALREADY_EXISTS or ERROR_SHARING_VIOLATION;
        }

        /// <summary>
        /// Single failure exit that logs the message with the optional exception. It returns the
        /// path, which stays empty for failures that happen before a path is built.
        /// </summary>
        private static (bool Success, string ProjectFilePath, string ErrorMessage) Failure(
            string error,
            string filePath = "",
            Exception exception = null)
        {
            Logger.Error(error, exception, true);
            return (false, filePath, error);
        }
    }
}
