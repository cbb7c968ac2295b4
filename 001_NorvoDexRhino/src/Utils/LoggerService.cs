/*
 * Configures Serilog once per session to write a rolling log file under the user's roaming
 * application-data folder. Init is guarded by _initialized, and Shutdown flushes and closes the
 * logger.
 */
using System;
using System.IO;
using Serilog;

namespace NorvoDex.Rhino.Utils;

/// <summary>
/// One-time rolling file logger for Rhino plugin diagnostics.
/// Writes detailed logs to AppData\Roaming\NorvoDex.Plugin\Logs.
/// </summary>
public static class LoggerService
{
    private static bool _initialized;

    public static void Init()
    {
        if (_initialized)
        {
            return;
        }

        try
        {
            var logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "NorvoDex.Plugin",
                "Logs"
            );
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(logDirectory);

            // Starts a new file each day or at 5 MB and keeps seven files. shared lets several
            // processes write the same file, and sources named Microsoft are limited to Warning.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
                .WriteTo.File(
                    path: Path.Combine(logDirectory, "log-.txt"),
                    restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                    outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.ffff}] [{Level:u4}] {Message:lj}{NewLine}{Exception}",
                    rollingInterval: RollingInterval.Day,
                    fileSizeLimitBytes: 5_000_000,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 7,
                    shared: true
                )
                .CreateLogger();

            // Set only after configuration succeeds, so a failed Init is attempted again on the
            // next call.
            _initialized = true;
            // Passing false keeps this message out of the Rhino command history.
            Logger.Info("Logging initialized", false);
        }
        catch
        {
            // Logging setup must never break plugin load.
        }
    }

    public static void Shutdown()
    {
        try
        {
            Log.CloseAndFlush();
        }
        catch
        {
            // Ignore shutdown logging errors.
        }
    }
}
