/*
 * Locates a file by name beneath "ship-model" project folders derived from Rhino's search paths.
 * ResolveProjectRoots maps each search path to its nearest enclosing folder named ship-model via
 * FindShipModelRoot, dropping duplicates case-insensitively. TryFindFilePath tries each root in
 * turn, either checking one fixed subfolder or calling TryFindFileRecursively for a depth-first
 * search of the whole tree, and stops at the first match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rhino;
using Rhino.ApplicationSettings;

namespace NorvoDex.Rhino.Utils;

public static class FileUtils
{
    /// <summary>
    /// Matched against folder names case-insensitively.
    /// </summary>
    private const string ShipModelFolderName = "ship-model";

    public static bool TryFindFilePath(
        string fileName,
        out string? filePath,
        string? subFolderName = null
    )
    {
        // Left null on every path that returns false.
        filePath = null;

        if (string.IsNullOrWhiteSpace(fileName))
        {
            return false;
        }

        var searchPaths = ResolveProjectRoots();
        foreach (var searchRoot in searchPaths)
        {
            // With a subfolder, only root/subfolder/file is checked and there is no recursion; a
            // miss moves on to the next root.
            if (!string.IsNullOrWhiteSpace(subFolderName))
            {
                // Fast path: look only in the given subfolder of the search root.
                var candidate = Path.GetFullPath(
                    Path.Combine(searchRoot, subFolderName, fileName)
                );
                if (!File.Exists(candidate))
                {
                    continue;
                }

                filePath = candidate;
                return true;
            }
            else if (TryFindFileRecursively(searchRoot, fileName, out filePath))
            {
                return true;
            }
        }

        return false;
    }

    private static IEnumerable<string> ResolveProjectRoots()
    {
        // A null result is treated as empty; roots are yielded lazily as the caller iterates.
        var searchPaths = FileSettings.GetSearchPaths() ?? [];
        var uniqueRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var searchPath in searchPaths)
        {
            var root = FindShipModelRoot(searchPath);
            // Add returns false for a repeat, so two search paths inside the same project yield
            // that root once.
            if (root is not null && uniqueRoots.Add(root))
            {
                yield return root;
            }
        }
    }

    private static string? FindShipModelRoot(string path)
    {
        try
        {
            // A file path starts from its containing folder; a path that exists as neither gives
            // null and no root.
            var current = Directory.Exists(path)
                ? new DirectoryInfo(path)
                : File.Exists(path)
                    ? new FileInfo(path).Directory
                    : null;

            // The walk includes the starting folder; e.g. proj/ship-model/hull/parts resolves to
            // proj/ship-model.
            while (current is not null)
            {
                if (string.Equals(current.Name, ShipModelFolderName, StringComparison.OrdinalIgnoreCase))
                {
                    return current.FullName;
                }

                current = current.Parent;
            }
        }
        catch
        {
            // Ignore malformed paths and continue scanning other search roots.
        }

        return null;
    }

    private static bool TryFindFileRecursively(string rootPath, string fileName, out string? filePath)
    {
        filePath = null;

        if (!Directory.Exists(rootPath))
        {
            return false;
        }

        // An explicit stack replaces recursion; being LIFO, the last enumerated subdirectory is
        // searched next, so with duplicate file names the one found depends on enumeration order.
        var pendingDirectories = new Stack<string>();
        pendingDirectories.Push(rootPath);

        while (pendingDirectories.Count > 0)
        {
            var currentDirectory = pendingDirectories.Pop();
            var candidate = Path.Combine(currentDirectory, fileName);
            // Each directory is checked for the file before its children are queued.
            if (File.Exists(candidate))
            {
                filePath = candidate;
                return true;
            }

            try
            {
                foreach (var subDirectory in Directory.EnumerateDirectories(currentDirectory))
                {
                    pendingDirectories.Push(subDirectory);
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Skip directories that cannot be read.
            }
            catch (IOException)
            {
                // Skip directories that cannot be read.
            }
        }

        return false;
    }
}
