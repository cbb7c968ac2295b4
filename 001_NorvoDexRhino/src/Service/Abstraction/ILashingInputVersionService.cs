using System;
using System.Collections.Generic;
using NorvoDex.Core.Dto.LashingDto;
using Rhino;

namespace NorvoDex.Rhino.Service.Abstraction;

/// <summary>
/// Reads, writes, and deletes named lashing input versions stored for a cargo.
/// </summary>
public interface ILashingInputVersionService
{
    /// <summary>
    /// Versions are keyed by cargo id; overwrite and delete take a version id.
    /// </summary>
    List<LashingInputVersion> LoadVersions(RhinoDoc doc, Guid cargoId);

    /// <summary>
    /// Stores the input under a new version with the given name and returns that version.
    /// </summary>
    LashingInputVersion SaveAsNewVersion(RhinoDoc doc, Guid cargoId, LashingReportInput input, string name);

    /// <summary>
    /// Returns false when the version is not overwritten.
    /// </summary>
    bool OverwriteVersion(RhinoDoc doc, Guid cargoId, Guid versionId, LashingReportInput input);

    /// <summary>
    /// Returns false when the version is not deleted.
    /// </summary>
    bool DeleteVersion(RhinoDoc doc, Guid cargoId, Guid versionId);
}
