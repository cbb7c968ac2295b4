/*
 * Builds the full path of a project .3dm file from a root folder and naming parts in the form "job
 * VESSEL-TYPE project DATE (planner).3dm". It throws ArgumentException when the root or any part
 * is blank or is left empty after sanitizing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using NorvoDex.Core.Service.Abstraction;

namespace NorvoDex.Core.Service;

public sealed class ProjectFilePathBuilder : IProjectFilePathBuilder
{
    public string BuildPath(
        string rootDirectory,
        string jobId,
        string vesselType,
        string projectName,
        DateTime creationDate,
        string planner)
    {
        if (string.IsNullOrWhiteSpace(rootDirectory))
            throw new ArgumentException("Project directory is required.", nameof(rootDirectory));

        var normalizedRoot = Path.GetFullPath(rootDirectory.Trim());
        var normalizedJobId = RequiredFileNamePart(jobId, nameof(jobId));
        // The vessel type is uppercased before the suffix check, so "ro-ro" and "ro-ro-type" both
        // become "RO-RO-TYPE".
        var normalizedVessel = RequiredFileNamePart(vesselType, nameof(vesselType)).ToUpperInvariant();
        if (!normalizedVessel.EndsWith("-TYPE", StringComparison.Ordinal))
        {
            normalizedVessel += "-TYPE";
        }

        var normalizedProject = RequiredFileNamePart(projectName, nameof(projectName));
        var normalizedPlanner = RequiredFileNamePart(planner, nameof(planner));
        // Produces a two-digit day, the full invariant English month name and a four-digit year
        // with no separators, all in upper case.
        var normalizedDate = creationDate
            .ToString("ddMMMMyyyy", CultureInfo.InvariantCulture)
            .ToUpperInvariant();
        var fileName = $"{normalizedJobId} {normalizedVessel} {normalizedProject} {normalizedDate} ({normalizedPlanner}).3dm";
        return Path.Combine(normalizedRoot, fileName);
    }

    private static string RequiredFileNamePart(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("A file-name value is required.", parameterName);

        // Invalid characters become underscores, and trailing spaces and dots are removed
        // afterwards, so " A/B. " becomes "A_B". The invalid set depends on the platform.
        var invalidCharacters = Path.GetInvalidFileNameChars();
        var sanitized = new string(value.Trim()
            .Select(character => invalidCharacters.Contains(character) ? '_' : character)
            .ToArray())
            .TrimEnd(' ', '.');

        if (sanitized.Length == 0)
            throw new ArgumentException("Value contains no valid file-name characters.", parameterName);

        return sanitized;
    }
}
