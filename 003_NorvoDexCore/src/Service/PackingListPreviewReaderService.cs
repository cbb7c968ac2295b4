/*
 * Reads the first worksheet of an .xlsx or .xlsm workbook into a preview in which the first used
 * row supplies headers and the following rows become string arrays. ReadFile validates the path
 * and opens the workbook with ClosedXML. A workbook with no sheet, or a sheet with no used cells,
 * gives a successful empty preview. Otherwise BuildHeaders names the columns and BuildDataRows
 * reads each row at the same width as the headers. Validation failures and exceptions are returned
 * as (false, null, message) instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorvoDex.Core.Dto.CargoDto;
using ClosedXML.Excel;
using NorvoDex.Core.Service.Abstraction;

namespace NorvoDex.Core.Service;

public sealed class PackingListPreviewReaderService : IPackingListPreviewReader
{
    public (bool Success, PackingListPreviewData? PackingListPreview, string? Message) ReadFile(string filePath)
    {
        var validationError = ValidateFilePath(filePath);
        if (validationError != null)
            return (false, null, validationError);

        try
        {
            // The using statement disposes the workbook on every return; the preview holds only
            // copied strings.
            using var workbook = new XLWorkbook(filePath);
            var worksheet = workbook.Worksheets.FirstOrDefault();
            if (worksheet == null)
                return (true, CreateEmptyResult(filePath), null);

            var firstRow = worksheet.FirstRowUsed();
            if (firstRow == null)
                return (true, CreateEmptyResult(filePath), null);

            var lastRow = worksheet.LastRowUsed();
            var lastColumn = worksheet.LastColumnUsed();
            if (lastRow == null || lastColumn == null)
                return (true, CreateEmptyResult(filePath), null);

            // The column count is the last used column number counted from column 1, so leading
            // empty columns still get headers.
            var headers = BuildHeaders(firstRow, lastColumn.ColumnNumber());
            var rows = BuildDataRows(worksheet, firstRow.RowNumber(), lastRow.RowNumber(), headers.Count);

            return (true, BuildPreviewData(filePath, headers, rows), null);
        }
        catch (Exception ex)
        {
            return (false, null, ex.Message);
        }
    }

    private static string? ValidateFilePath(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return "File path is invalid or file does not exist.";

        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        if (extension != ".xlsx" && extension != ".xlsm")
            return "Please use .xlsx or .xlsm files (.xls is not supported).";

        return null;
    }

    private static List<string> BuildHeaders(IXLRow firstRow, int totalColumns)
    {
        return GenerateUniqueHeaders(Enumerable.Range(1, totalColumns)
            .Select(col => GetCellText(firstRow.Cell(col)))
            .ToList());
    }

    private static List<string[]> BuildDataRows(IXLWorksheet worksheet, int firstRowNumber, int lastRowNumber,
        int columnCount)
    {
        var rows = new List<string[]>();
        // Reading starts below the header row, and entirely blank rows are skipped. Preview row
        // positions can therefore differ from sheet row numbers.
        for (var rowIdx = firstRowNumber + 1; rowIdx <= lastRowNumber; rowIdx++)
        {
            var row = Enumerable.Range(1, columnCount)
                .Select(col => GetCellText(worksheet.Cell(rowIdx, col)))
                .ToArray();

            if (row.Any(text => !string.IsNullOrWhiteSpace(text)))
                rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// Blank titles become "Column n" with n counted from 1. Repeats are counted without regard to
    /// case, so "Weight", "weight", "Weight" become "Weight", "weight (2)", "Weight (3)".
    /// </summary>
    private static List<string> GenerateUniqueHeaders(List<string> rawTitles)
    {
        var headers = new List<string>(rawTitles.Count);
        var counters = new Dictionary<string, int>(rawTitles.Count, StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < rawTitles.Count; i++)
        {
            var baseHeader = string.IsNullOrWhiteSpace(rawTitles[i]) ? $"Column {i + 1}" : rawTitles[i];
            if (counters.TryGetValue(baseHeader, out var oldCount))
            {
                var count = oldCount + 1;
                counters[baseHeader] = count;
                headers.Add($"{baseHeader} ({count})");
                continue;
            }

            counters[baseHeader] = 1;
            headers.Add(baseHeader);
        }

        return headers;
    }

    private static string GetCellText(IXLCell cell)
    {
        // Uses the text as formatted in the sheet, so number formats apply, and trims it.
        return (cell.GetFormattedString() ?? cell.GetValue<string>() ?? string.Empty).Trim();
    }

    private static PackingListPreviewData BuildPreviewData(string filePath, List<string> headers, List<string[]> rows)
    {
        return new PackingListPreviewData
        {
            FilePath = filePath,
            Headers = headers,
            Rows = rows
        };
    }

    private static PackingListPreviewData CreateEmptyResult(string path) =>
        new() { FilePath = path, Headers = Array.Empty<string>(), Rows = Array.Empty<string[]>() };
}
