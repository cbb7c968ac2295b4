/*
 * Turns previewed packing-list rows into cargo records, using a mapping from standard import
 * fields to header names. ReadCargo checks its inputs and resolves every field to a column index
 * through GetColumnIndexes, which throws when a required field has no usable column. It then
 * passes each row to BuildCargoRecord, which returns null for a row that fails a check, so that
 * row is skipped instead of failing the import. Every error comes back in the tuple rather than
 * being thrown. The GetString, GetDouble and GetInt helpers turn unmapped, missing or blank cells
 * into empty text, 0 or a given default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using NorvoDex.Core.Dto.CargoDto;
using NorvoDex.Core.Utils;

namespace NorvoDex.Core.Service;

public static class PackingListConverter
{
    /// <summary>
    /// On success the result is (true, records, null) and the list may be empty. On any failure
    /// Success is false, Records is null and Error holds the message.
    /// </summary>
    public static (bool Success, List<PackingListCargoRecord> Records, string Error) ReadCargo(
        PackingListPreviewData? previewData,
        IReadOnlyDictionary<StandardCargoImportField, string?> columnMapping,
        Constants.CargoType cargoType)
    {
        if (previewData == null)
        {
            return (false, null, "Packing list preview is not loaded.");
        }

        if (previewData.Headers == null || previewData.Headers.Count == 0)
        {
            return (false, null, "Packing list headers are missing.");
        }

        if (columnMapping == null)
        {
            return (false, null, "Column mapping is missing.");
        }

        try
        {
            var columnIndexes = GetColumnIndexes(previewData.Headers, columnMapping);
            var records = new List<PackingListCargoRecord>();
            var rowNumber = 0;

            // Null Rows is treated as no rows, which gives success with an empty list.
            foreach (var row in previewData.Rows ?? Array.Empty<string[]>())
            {
                rowNumber++;

                var cargoRecord = BuildCargoRecord(rowNumber, row, columnIndexes, cargoType);
                if (cargoRecord != null)
                {
                    records.Add(cargoRecord);
                }
            }

            return (true, records, null);
        }
        catch (Exception ex)
        {
            // This also carries the required-mapping message raised by GetColumnIndexes.
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Every ordered field gets an entry. A value of -1 means the field is unmapped or its header
    /// was not found, and the Get helpers read that as an empty cell.
    /// </summary>
    private static Dictionary<StandardCargoImportField, int> GetColumnIndexes(
        IReadOnlyList<string> headers,
        IReadOnlyDictionary<StandardCargoImportField, string?> columnMapping)
    {
        var columnIndexes = new Dictionary<StandardCargoImportField, int>();
        foreach (var field in StandardCargoImportFieldMetadata.GetOrderedFields())
        {
            // A field with no entry leaves mappedHeader null, which counts as unmapped.
            columnMapping.TryGetValue(field, out var mappedHeader);
            var columnIndex = string.IsNullOrWhiteSpace(mappedHeader) ? -1 : FindHeaderIndex(headers, mappedHeader);
            if (StandardCargoImportFieldMetadata.IsRequired(field) && columnIndex < 0)
            {
                throw new InvalidOperationException(
                    $"Required mapping for '{StandardCargoImportFieldMetadata.GetDisplayName(field)}' is missing.");
            }

            columnIndexes[field] = columnIndex;
        }

        return columnIndexes;
    }

    /// <summary>
    /// Checks run in sequence and the first failure drops the row: items present, quantity
    /// positive, tower dimensions, dimensions, weight, then centre of gravity.
    /// </summary>
    private static PackingListCargoRecord? BuildCargoRecord(
        int rowNumber,
        IReadOnlyList<string> row,
        IReadOnlyDictionary<StandardCargoImportField, int> columnIndexes,
        Constants.CargoType cargoType)
    {
        var items = GetString(row, columnIndexes, StandardCargoImportField.Items);
        if (string.IsNullOrWhiteSpace(items))
            return null;

        var blockPath = GetString(row, columnIndexes, StandardCargoImportField.BlockPath);
        var hasBlockPath = !string.IsNullOrWhiteSpace(blockPath);

        // A blank or unmapped quantity defaults to 1, and zero or negative quantities drop the
        // row.
        var quantity = GetInt(row, columnIndexes, StandardCargoImportField.Quantity, 1);
        if (quantity <= 0)
            return null;

        var length = GetDouble(row, columnIndexes, StandardCargoImportField.Length);
        var width = GetDouble(row, columnIndexes, StandardCargoImportField.Width);
        var height = GetDouble(row, columnIndexes, StandardCargoImportField.Height);

        var towerOdSmall = GetDouble(row, columnIndexes, StandardCargoImportField.TowerOdSmall);
        var towerOdLarge = GetDouble(row, columnIndexes, StandardCargoImportField.TowerOdLarge);
        var towerAddToLengthEachSide = GetDouble(row, columnIndexes, StandardCargoImportField.TowerAddToLengthEachSide);
        var towerFrameHeight = GetDouble(row, columnIndexes, StandardCargoImportField.TowerFrameHeight);
        var towerFrameWidth = GetDouble(row, columnIndexes, StandardCargoImportField.TowerFrameWidth);

        // Tower-section rows need all five tower dimensions to be positive; blank cells read as 0
        // and drop the row.
        if (cargoType.Equals(Constants.CargoType.TowerSection)
            && (towerOdSmall <= 0 || towerOdLarge <= 0 || towerAddToLengthEachSide <= 0 || towerFrameHeight <= 0 || towerFrameWidth <= 0))
        {
            return null;
        }

        // Pipes get a square cross-section at the larger size, so width 300 with height 250
        // becomes 300 by 300. If both are 0 or less, they are left as they are.
        if (cargoType.Equals(Constants.CargoType.Pipe))
        {
            var pipeEnvelopeSize = Math.Max(width, height);
            if (pipeEnvelopeSize > 0)
            {
                width = pipeEnvelopeSize;
                height = pipeEnvelopeSize;
            }
        }

        // A row with a block path may leave its dimensions blank, while any other row needs all
        // three to be positive.
        if (!hasBlockPath && (length <= 0 || width <= 0 || height <= 0))
            return null;

        var weight = GetDouble(row, columnIndexes, StandardCargoImportField.Weight);
        if (weight <= 0)
            return null;

        var cogX = GetDouble(row, columnIndexes, StandardCargoImportField.CogX);
        var cogY = GetDouble(row, columnIndexes, StandardCargoImportField.CogY);
        var cogZ = GetDouble(row, columnIndexes, StandardCargoImportField.CogZ);

        // Each centre-of-gravity value must be below its dimension. A blank value reads as 0 and
        // passes against a positive dimension.
        if (!hasBlockPath && (cogX >= length || cogY >= width || cogZ >= height))
            return null;

        // Once any dimension is positive, all three comparisons apply. For example, length 5000
        // with width 0 and a blank CogY gives 0 >= 0, and the row is dropped.
        if (hasBlockPath && (length > 0 || width > 0 || height > 0) && (cogX >= length || cogY >= width || cogZ >= height))
            return null;

        // A zero or negative centre of gravity defaults to the midpoint, so length 12000 gives
        // CogX 6000.
        if (cogX <= 0)
            cogX = length / 2;
        if (cogY <= 0)
            cogY = width / 2;
        if (cogZ <= 0)
            cogZ = height / 2;

        // This catches a block-path row that has a zero dimension and no explicit centre of
        // gravity, because its midpoint is also 0.
        if (cogX <= 0 || cogY <= 0 || cogZ <= 0)
            return null;

        return new PackingListCargoRecord
        {
            Items = items,
            BlockPath = blockPath,
            Quantity = quantity,
            PortOfLoading = GetString(row, columnIndexes, StandardCargoImportField.PortOfLoading),
            PortOfDestination = GetString(row, columnIndexes, StandardCargoImportField.PortOfDestination),
            Reference = GetString(row, columnIndexes, StandardCargoImportField.Reference),
            Length = length,
            Width = width,
            Height = height,
            Weight = weight,
            CogX = cogX,
            CogY = cogY,
            CogZ = cogZ,
            Stackable = GetString(row, columnIndexes, StandardCargoImportField.Stackable),
            DeckOption = GetString(row, columnIndexes, StandardCargoImportField.DeckOption),
            LPosition = GetDouble(row, columnIndexes, StandardCargoImportField.LPosition),
            TPosition = GetDouble(row, columnIndexes, StandardCargoImportField.TPosition),
            VPosition = GetDouble(row, columnIndexes, StandardCargoImportField.VPosition),
            RotationDegrees = GetDouble(row, columnIndexes, StandardCargoImportField.Rotation),
            TowerOdSmall = towerOdSmall,
            TowerOdLarge = towerOdLarge,
            TowerAddToLengthEachSide = towerAddToLengthEachSide,
            TowerFrameHeight = towerFrameHeight,
            TowerFrameWidth = towerFrameWidth
        };
    }

    /// <summary>
    /// Returns the trimmed cell text, or an empty string when the field has no entry, its index is
    /// -1, or the row is shorter than the index.
    /// </summary>
    private static string GetString(
        IReadOnlyList<string> row,
        IReadOnlyDictionary<StandardCargoImportField, int> columnIndexes,
        StandardCargoImportField field)
    {
        if (!columnIndexes.TryGetValue(field, out var columnIndex) || columnIndex < 0 || columnIndex >= row.Count)
            return string.Empty;

        return (row[columnIndex] ?? string.Empty).Trim();
    }

    private static double GetDouble(
        IReadOnlyList<string> row,
        IReadOnlyDictionary<StandardCargoImportField, int> columnIndexes,
        StandardCargoImportField field)
    {
        var value = GetString(row, columnIndexes, field);
        // A blank cell gives 0, and text that does not parse falls back to the 0 passed as the
        // default.
        return string.IsNullOrWhiteSpace(value)
            ? 0
            : ParseUtils.ParseDoubleInvariantOrDefault(value, 0, NumberStyles.Float);
    }

    private static int GetInt(
        IReadOnlyList<string> row,
        IReadOnlyDictionary<StandardCargoImportField, int> columnIndexes,
        StandardCargoImportField field,
        int defaultValue)
    {
        var value = GetString(row, columnIndexes, field);
        return string.IsNullOrWhiteSpace(value)
            ? defaultValue
            : ParseUtils.ParseIntInvariantOrDefault(value, defaultValue, NumberStyles.Integer);
    }

    /// <summary>
    /// Matching ignores case and the first match wins, so duplicate headers can only map to the
    /// earliest one.
    /// </summary>
    private static int FindHeaderIndex(IReadOnlyList<string> headers, string mappedHeader)
    {
        for (var i = 0; i < headers.Count; i++)
        {
            if (string.Equals(headers[i], mappedHeader, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        return -1;
    }
}
