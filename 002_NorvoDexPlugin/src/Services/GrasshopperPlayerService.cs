/*
 * Queues a named Grasshopper definition to run through Rhino's GrasshopperPlayer command on the
 * next idle event. TrySchedule checks the name, resolves it to a full path with
 * FileUtils.TryFindFilePath, and registers a one-shot Idle handler that runs the command script.
 * Every failure, whether before or after scheduling, is logged and shown to the user through
 * ReportError.
 */
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Rhino;

namespace NorvoDex.Plugin.Services;

public sealed class GrasshopperPlayerService : IGrasshopperPlayerService
{
    private readonly IRhinoAppService _rhinoAppService;
    private readonly IRhinoScriptRunner _rhinoScriptRunner;
    private readonly IUserNotificationService _notificationService;

    public GrasshopperPlayerService(
        IRhinoAppService rhinoAppService,
        IRhinoScriptRunner rhinoScriptRunner,
        IUserNotificationService notificationService)
    {
        _rhinoAppService = rhinoAppService;
        _rhinoScriptRunner = rhinoScriptRunner;
        _notificationService = notificationService;
    }

    public bool TrySchedule(RhinoDoc doc, string definitionFileName)
    {
        // Only a bare file name passes: for defs\Lift.gh, Path.GetFileName gives Lift.gh, the two
        // strings differ, and the call is rejected.
        if (string.IsNullOrWhiteSpace(definitionFileName) ||
            !string.Equals(definitionFileName, Path.GetFileName(definitionFileName), StringComparison.Ordinal))
        {
            ReportError($"Invalid Grasshopper definition file name: '{definitionFileName}'.");
            return false;
        }

        FileUtils.TryFindFilePath(definitionFileName, out string definitionPath, "Grasshopper");

        // Whether a file was found is decided here by File.Exists on the resolved path.
        if (!File.Exists(definitionPath))
        {
            ReportError($"Grasshopper definition not found: '{definitionPath}'.");
            return false;
        }

        EventHandler? idleHandler = null;
        idleHandler = (_, _) =>
        {
            // The handler removes itself before running, so the command runs once even if it
            // throws.
            _rhinoAppService.Idle -= idleHandler;

            try
            {
                // The path is quoted so that folders containing spaces stay one argument.
                string playerCommand = $"_-GrasshopperPlayer \"{definitionPath}\"";

                if (!_rhinoScriptRunner.RunScript(doc, playerCommand, true))
                {
                    ReportError($"GrasshopperPlayer failed for '{definitionPath}'.");
                }
            }
            catch (Exception exception)
            {
                ReportError($"GrasshopperPlayer failed for '{definitionPath}'.", exception);
            }
        };

        _rhinoAppService.Idle += idleHandler;
        // True means only that the run was queued; later failures arrive through ReportError, not
        // through this return value.
        return true;
    }

    private void ReportError(string message, Exception? exception = null)
    {
        Logger.Error(message, exception, false);
        _notificationService.ShowError(message, "Grasshopper Player");
    }
}
