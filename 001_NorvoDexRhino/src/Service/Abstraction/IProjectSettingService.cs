using System.Collections.Generic;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.ProjectSettingDto;
using NorvoDex.Core.Dto.UserSettingDto;
using NorvoDex.Core.Models.Cargo;
using Rhino;

namespace NorvoDex.Rhino.Service.Abstraction;

/// <summary>
/// Project and user settings are kept as document UserText, under the project profile and the user
/// profile.
/// </summary>
public interface IProjectSettingService
{
    /// <summary>
    /// Gets the project info from the document, reading from project profile UserText.
    /// </summary>
    /// <param name="doc">The Rhino document to get project info from.</param>
    /// <returns>The project info with values from project profile UserText.</returns>
    ProjectInfo GetProjectInfo(RhinoDoc doc);

    /// <summary>
    /// Sets the project info in the document, saving to project profile UserText.
    /// </summary>
    /// <param name="doc">The Rhino document to set project info in.</param>
    /// <param name="info">The project info to save.</param>
    /// <returns>True if the info was saved successfully, false otherwise.</returns>
    bool SetProjectInfo(RhinoDoc doc, ProjectInfo info);

    /// <summary>
    /// Gets the user profile info from the document, reading from user profile UserText.
    /// </summary>
    /// <param name="doc">The Rhino document to get user profile from.</param>
    /// <returns>The user profile info with values from user profile UserText.</returns>
    UserProfileInfo GetUserProfile(RhinoDoc doc);

    /// <summary>
    /// Sets the user profile info in the document, saving to user profile UserText.
    /// </summary>
    /// <param name="doc">The Rhino document to set user profile in.</param>
    /// <param name="profile">The user profile info to save.</param>
    /// <returns>True if the info was saved successfully, false otherwise.</returns>
    bool SetUserProfile(RhinoDoc doc, UserProfileInfo profile);

    /// <summary>
    /// Gets the selected cargo label fields from the document's project setting.
    /// Cargo label fields determine which fields are shown in cargo labels.
    /// </summary>
    /// <param name="doc">The Rhino document to query.</param>
    /// <returns>The selected cargo label fields as a CargoLabelField enum value.</returns>
    CargoLabelField GetCargoLabelFields(RhinoDoc doc);

    /// <summary>
    /// Sets the selected cargo label fields to the document's project setting.
    /// Cargo label fields determine which fields are shown in cargo labels.
    /// </summary>
    /// <param name="doc">The Rhino document to update.</param>
    /// <param name="fields">The cargo label fields to save as a CargoLabelField enum value.</param>
    /// <returns>True if the fields were saved successfully, false otherwise.</returns>
    bool SetCargoLabelFields(RhinoDoc doc, CargoLabelField fields);

    /// <summary>
    /// Gets the list of ports with their colors for a given color-by mode and port names.
    /// </summary>
    /// <param name="doc">The Rhino document to query.</param>
    /// <param name="colorBy">The color-by mode.</param>
    /// <param name="portNames">Collection of port names to get colors for.</param>
    /// <returns>List of port color information with colors applied.</returns>
    IReadOnlyList<PortColorInfo> GetListPortsColor(
        RhinoDoc doc,
        ColorBy colorBy,
        IEnumerable<string> portNames);

    /// <summary>
    /// Updates the color of a port for a given color-by mode.
    /// </summary>
    /// <param name="doc">The Rhino document to update.</param>
    /// <param name="colorBy">The color-by mode.</param>
    /// <param name="portName">The name of the port to update.</param>
    /// <param name="red">The red color component (0-255).</param>
    /// <param name="green">The green color component (0-255).</param>
    /// <param name="blue">The blue color component (0-255).</param>
    /// <returns>True if the color was updated successfully, false otherwise.</returns>
    bool UpdatePortColor(
        RhinoDoc doc,
        ColorBy colorBy,
        string portName,
        byte red,
        byte green,
        byte blue);

    /// <summary>
    /// Applies Rhino object colors to cargo instances according to the selected color-by mode.
    /// </summary>
    /// <param name="doc">The Rhino document to update.</param>
    /// <param name="cargos">Cargo aggregates to update.</param>
    /// <param name="colorBy">The color-by mode.</param>
    void ApplyCargoColorBy(RhinoDoc doc, IReadOnlyList<SpecialCargo> cargos, ColorBy colorBy);
}
