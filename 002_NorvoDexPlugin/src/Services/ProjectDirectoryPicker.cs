/*
 * Shows a folder browser dialog with the given directory preselected. It returns the chosen
 * folder, or null when the user cancels or the selection is blank.
 */
using NorvoDex.Plugin.Services.Abstraction;
using System.Windows.Forms;

namespace NorvoDex.Plugin.Services
{
    /// <summary>
    /// Rhino-facing operating-system directory picker for project-root configuration.
    /// </summary>
    public sealed class ProjectDirectoryPicker : IProjectDirectoryPicker
    {
        public string PickDirectory(string initialDirectory)
        {
            // The using declaration disposes the dialog when the method returns, after its
            // selected path has been read.
            using var dialog = new FolderBrowserDialog
            {
                Description = "Select the directory where project files will be saved.",
                SelectedPath = initialDirectory ?? string.Empty,
                ShowNewFolderButton = true
            };

            return dialog.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath)
                ? dialog.SelectedPath
                : null;
        }
    }
}
