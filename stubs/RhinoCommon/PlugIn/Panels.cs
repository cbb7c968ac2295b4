// Stand-in for RhinoCommon (Rhino can't be had here): dock panel registration and toolbar files.
// Rhino's docking UI can't run here, so panels are only registered and marked open or closed: the
// panel host (a WPF view) is not created, as its view models' UI work needs WPF's dispatcher,
// which Mono lacks.
using System.Drawing;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public static class Panels
    {
        private static readonly HashSet<Type> s_registered = new();
        private static readonly HashSet<Type> s_visible = new();

        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, Icon icon)
        {
            s_registered.Add(panelType);
        }

        public static bool IsPanelVisible(Type panelType) => s_visible.Contains(panelType);

        public static void OpenPanel(Type panelType)
        {
            if (s_registered.Contains(panelType))
                s_visible.Add(panelType);
        }

        public static void ClosePanel(Type panelType) => s_visible.Remove(panelType);
    }

    public sealed class ToolbarFile
    {
        internal ToolbarFile(string path) => Path = path;

        public string Path { get; }
    }

    /// <summary>
    /// The toolbar files Rhino has open; a file opens only when it exists.
    /// </summary>
    public sealed class ToolbarFileCollection
    {
        private readonly List<ToolbarFile> _files = new();

        public ToolbarFile? FindByPath(string path) =>
            _files.FirstOrDefault(file => string.Equals(
                System.IO.Path.GetFullPath(file.Path),
                System.IO.Path.GetFullPath(path),
                StringComparison.OrdinalIgnoreCase));

        public ToolbarFile? Open(string path)
        {
            if (!File.Exists(path))
                return null;

            var file = FindByPath(path) ?? new ToolbarFile(path);
            if (!_files.Contains(file))
                _files.Add(file);
            return file;
        }
    }
}
