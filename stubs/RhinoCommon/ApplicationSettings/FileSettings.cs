// Stand-in for RhinoCommon (Rhino can't be had here): Rhino's file search paths. They are the
// folders listed in the environment variable NORVODEX_SEARCH_PATHS (separated by the platform's
// path separator, ':' here, ';' on Windows); without it, every folder named "ship-model" met while
// walking up from the current directory (the folder itself or a child of it), then the same from
// the program's folder.
namespace Rhino.ApplicationSettings
{
    public static partial class FileSettings
    {
        private const string SearchPathsVariable = "NORVODEX_SEARCH_PATHS";

        public static string[] GetSearchPaths()
        {
            var configured = Environment.GetEnvironmentVariable(SearchPathsVariable);
            if (!string.IsNullOrWhiteSpace(configured))
                return configured!.Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Trim())
                    .Where(p => p.Length > 0)
                    .Select(Path.GetFullPath)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

            var found = new List<string>();
            foreach (var start in new[] { Environment.CurrentDirectory, AppDomain.CurrentDomain.BaseDirectory })
            {
                var dir = string.IsNullOrEmpty(start) ? null : new DirectoryInfo(start);
                while (dir != null)
                {
                    DirectoryInfo? candidate = null;
                    if (string.Equals(dir.Name, "ship-model", StringComparison.OrdinalIgnoreCase))
                        candidate = dir;
                    else
                    {
                        try
                        {
                            candidate = dir.EnumerateDirectories()
                                .FirstOrDefault(d => string.Equals(d.Name, "ship-model", StringComparison.OrdinalIgnoreCase));
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
                        {
                        }
                    }
                    if (candidate != null && !found.Contains(candidate.FullName, StringComparer.OrdinalIgnoreCase))
                        found.Add(candidate.FullName);
                    dir = dir.Parent;
                }
            }
            return found.ToArray();
        }
    }
}
