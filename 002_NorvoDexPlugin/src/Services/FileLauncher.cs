using NorvoDex.Plugin.Services.Abstraction;
using System.Diagnostics;
using System.IO;

namespace NorvoDex.Plugin.Services;

/// <summary>
/// Launches a file with its operating-system associated desktop application.
/// </summary>
public sealed class FileLauncher : IFileLauncher
{
    /// <inheritdoc />
    public void Open(string filePath)
    {
        // The path is made absolute so the shell resolves it independently of the current working
        // directory.
        ProcessStartInfo startInfo = new(Path.GetFullPath(filePath))
        {
            UseShellExecute = true,
            Verb = "open"
        };

        using Process _ = Process.Start(startInfo);
    }
}
