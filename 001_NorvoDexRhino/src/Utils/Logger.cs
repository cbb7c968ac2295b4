using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using Rhino;
using Serilog.Events;
using LogEventLevel = Serilog.Events.LogEventLevel;

namespace NorvoDex.Rhino.Utils;

public static class Logger
{
    /// <summary>
    /// Logs an informational message to the log file and optionally to the Rhino Command History window.
    /// Use this for normal plugin progress, completion messages, and general status updates.
    /// </summary>
    /// <param name="message">The message text to log.</param>
    /// <param name="showInRhino">If true, prints the message to the Rhino Command Line and Command History.</param>
    /// <param name="callerFilePath">Auto-filled C# file path of the caller.</param>
    public static void Info(
        string message,
        bool showInRhino = true,
        [CallerFilePath] string callerFilePath = ""
    )
    {
        // The file log gets the caller tag, but the command-line line does not.
        Serilog.Log.Information(FormatCallerMessage(callerFilePath, message));
        if (showInRhino)
        {
            RhinoApp.WriteLine(FormatLogLine(LogEventLevel.Information, message));
        }
    }

    /// <summary>
    /// Logs a warning message, typically for non-critical issues, skipped items, or potential problems.
    /// </summary>
    /// <param name="message">The warning message text.</param>
    /// <param name="showInRhino">If true, prints the warning to the Rhino Command Line and Command History.</param>
    /// <param name="callerFilePath">Auto-filled C# file path of the caller.</param>
    public static void Warn(
        string message,
        bool showInRhino = true,
        [CallerFilePath] string callerFilePath = ""
    )
    {
        Serilog.Log.Warning(FormatCallerMessage(callerFilePath, message));
        if (showInRhino)
        {
            RhinoApp.WriteLine(FormatLogLine(LogEventLevel.Warning, message));
        }
    }

    /// <summary>
    /// Logs an error message with optional exception details.
    /// Use this for command failures, object write errors, and exceptions caught in try/catch blocks.
    /// </summary>
    /// <param name="message">The error message text.</param>
    /// <param name="ex">An optional exception. The exception details are appended to the Rhino output when provided.</param>
    /// <param name="showInRhino">If true, prints the error to the Rhino Command Line and Command History.</param>
    /// <param name="callerFilePath">Auto-filled C# file path of the caller.</param>
    public static void Error(
        string message,
        Exception? ex = null,
        bool showInRhino = true,
        [CallerFilePath] string callerFilePath = ""
    )
    {
        var formattedMessage = FormatCallerMessage(callerFilePath, message);
        if (ex != null)
        {
            // The exception goes to Serilog as a structured argument so the file sink renders it
            // through its {Exception} slot.
            Serilog.Log.Error(ex, formattedMessage);
        }
        else
        {
            Serilog.Log.Error(formattedMessage);
        }

        if (showInRhino)
        {
            RhinoApp.WriteLine(FormatLogLine(LogEventLevel.Error, message, ex));
        }
    }

    /// <summary>
    /// Debug messages are discarded so they do not confuse users in the Rhino console.
    /// </summary>
    /// <param name="message"></param>
    /// <param name="callerFilePath"></param>
    public static void Debug(
        string message,
        [CallerFilePath] string callerFilePath = ""
    )
    {
    }

    private static string FormatCallerMessage(string? callerFilePath, string message)
    {
        // CallerFilePath is the compile-time source path, so only the file name, e.g.
        // "LayerUtils", is kept.
        var callerName = Path.GetFileNameWithoutExtension(callerFilePath);
        if (string.IsNullOrWhiteSpace(callerName))
        {
            callerName = "Unknown";
        }

        return $"[{callerName}] {message}";
    }

    private static string FormatLogLine(
        LogEventLevel level,
        string message,
        Exception? ex = null
    )
    {
        // Local time with ten-thousandths of a second, matching the file log template.
        var timeStamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff");
        var levelText = FormatLevel(level);
        var line = $"[{timeStamp}] [{levelText}] {message}";

        return ex == null ? line : $"{line}{Environment.NewLine}{ex}";
    }

    private static string FormatLevel(LogEventLevel level) =>
        level switch
        {
            LogEventLevel.Verbose => "VERB",
            LogEventLevel.Debug => "DEBU",
            LogEventLevel.Information => "INFO",
            LogEventLevel.Warning => "WARN",
            LogEventLevel.Error => "ERRO",
            LogEventLevel.Fatal => "FATA",
            _ => "UNKN",
        };
}
