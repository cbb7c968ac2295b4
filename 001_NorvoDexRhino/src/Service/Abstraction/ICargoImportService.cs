using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CargoDto;
using System.Collections.Generic;
using Rhino;

namespace NorvoDex.Rhino.Service.Abstraction;

/// <summary>
/// Imports cargo definitions from parsed packing-list data.
/// </summary>
public interface ICargoImportService
{
    /// <summary>
    /// Imports new cargo definitions using the selected spreadsheet columns.
    /// </summary>
    /// <param name="doc">The active Rhino document.</param>
    /// <param name="previewData">The parsed packing-list preview data.</param>
    /// <param name="columnMapping">
    /// Selected source column name for each standard import field.
    /// </param>
    /// <param name="cargoType">
    /// The cargo type to apply to all imported rows.
    /// </param>
    /// <returns>
    /// Import summary and an optional error or status message.
    /// </returns>
    (bool, CargoImportSummary, string) ImportCargoList(RhinoDoc doc, PackingListPreviewData previewData, IReadOnlyDictionary<StandardCargoImportField, string> columnMapping, CargoType cargoType);
}
