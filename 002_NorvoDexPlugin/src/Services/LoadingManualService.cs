/*
 * Opens the ship's loading manual PDF in the system's associated application. Open wraps
 * OpenManual so that each failure, from a missing document to a launcher error, is logged through
 * the error callback and then rethrown to the caller. OpenManual gets the ship directory from the
 * hydrostatic service, builds the fixed file name inside it, checks that the file exists, and
 * passes the path to the file launcher.
 */
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Rhino;
using System.IO;

namespace NorvoDex.Plugin.Services;

/// <summary>
/// Opens the loading manual resolved from the shipdata folder.
/// </summary>
public sealed class LoadingManualService : ILoadingManualService
{
    private readonly IHydrostaticService _hydrostaticService;
    private readonly IFileLauncher _fileLauncher;
    /// <summary>
    /// This is the error sink; callers can pass their own, and otherwise Logger.Error is used.
    /// </summary>
    private readonly Action<string, Exception> _logError;

    /// <summary>
    /// Initializes the loading-manual service.
    /// </summary>
    /// <param name="hydrostaticService">Shipdata resolver.</param>
    /// <param name="fileLauncher">Service used to open files natively.</param>
    /// <param name="logError">Optional error logger; defaults to the Rhino logger.</param>
    public LoadingManualService(
        IHydrostaticService hydrostaticService,
        IFileLauncher fileLauncher,
        Action<string, Exception> logError = null)
    {
        _hydrostaticService = hydrostaticService ?? throw new ArgumentNullException(nameof(hydrostaticService));
        _fileLauncher = fileLauncher ?? throw new ArgumentNullException(nameof(fileLauncher));
        _logError = logError ?? ((message, exception) => Logger.Error(message, exception));
    }

    /// <inheritdoc />
    public void Open(RhinoDoc doc)
    {
        try
        {
            OpenManual(doc);
        }
        catch (Exception exception)
        {
            _logError($"Unable to open loading manual: {exception.Message}", exception);
            // A bare throw rethrows the original exception with its stack after it has been logged
            // once.
            throw;
        }
    }

    private void OpenManual(RhinoDoc doc)
    {
        if (doc is null)
            throw new ArgumentNullException(nameof(doc));

        string shipDirectory = _hydrostaticService.GetPathOfShipDirectory(doc);

        // A relative directory is refused, so the manual path cannot depend on the process's
        // current folder.
        if (string.IsNullOrWhiteSpace(shipDirectory) ||
            !Path.IsPathRooted(shipDirectory))
        {
            throw new InvalidOperationException(
                "The ship data directory could not be resolved.");
        }

        // For the directory C:\Ships\A the path becomes C:\Ships\A\loadingManual.pdf, and
        // GetFullPath normalises any . or .. segments.
        string manualPath = Path.GetFullPath(
            Path.Combine(shipDirectory, "loadingManual.pdf"));

        if (!File.Exists(manualPath))
        {
            throw new FileNotFoundException(
                $"Loading manual PDF not found: '{manualPath}'.",
                manualPath);
        }

        try
        {
            _fileLauncher.Open(manualPath);
        }
        catch (Exception exception)
        {
            // Launcher failures are wrapped with the manual path, so the logged message names the
            // file.
            throw new InvalidOperationException(
                $"Could not open loading manual PDF '{manualPath}': {exception.Message}",
                exception);
        }
    }
}
