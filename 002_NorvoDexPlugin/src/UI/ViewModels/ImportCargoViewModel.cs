/*
 * Drives a cargo import dialog in which the user picks a packing list file and the preview reader
 * parses it into headers and rows. Each standard cargo field gets a mapping item whose column
 * choices come from those headers. Loading a preview fills the column options, auto-detects a
 * header for each field, builds a capped table of rows, and refreshes the status text and command
 * availability. Mapping items raise SelectionChanged so the parent can recompute the status and
 * whether import may run. Import hands the document, the preview data, the field-to-column
 * dictionary and the cargo type to the import service, then requests closing with true on success.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Input;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CargoDto;
using NorvoDex.Core.Models;
using NorvoDex.Core.Service.Abstraction;
using NorvoDex.Plugin.Services;
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Rhino.Service.Abstraction;
using Eto.Forms;
using Rhino;

namespace NorvoDex.Plugin.UI.ViewModels;
public sealed class ImportCargoViewModel : ModelBase
{
    /// <summary>
    /// Sentinel stored as the first column option and as the selection of an unmapped item.
    /// HasSelectedColumn compares against this exact text ordinally.
    /// </summary>
    private const string NoneOption = "(None)";
    /// <summary>
    /// Caps the rows copied into the preview table, while the summary still reports the full count.
    /// For example, a file with 120 rows reports 120 loaded and shows 50.
    /// </summary>
    private const int PreviewRowLimit = 50;

    private readonly DocumentContext _documentContext;
    private readonly ICargoImportService _cargoImportService;
    private readonly IPackingListPreviewReader _packingListPreviewReader;
    private readonly IUserNotificationService _userNotificationService;
    private readonly IFilePicker _filePicker;

    /// <summary>
    /// Holds the last successfully read file. Null means no preview, which blocks import and
    /// selects the "load the preview" status message.
    /// </summary>
    private PackingListPreviewData? _packingListPreviewData;
    private string? _filePath;
    private CargoType _selectedCargoType = CargoType.Standard;
    private DataView? _previewRows;
    private string _previewSummary = "No file loaded.";
    private string _statusText = string.Empty;
    
    private RhinoDoc? Doc => _documentContext.Doc;

    /// <summary>
    /// Raised with false by Cancel and with true after a successful import; the hosting view
    /// decides how to close.
    /// </summary>
    public event Action<bool>? RequestClose;

    public ICommand BrowseCommand { get; }

    public ICommand LoadPreviewCommand { get; }

    public ICommand ImportCommand { get; }

    public ICommand CancelCommand { get; }

    public string? FilePath
    {
        get => _filePath;
        set
        {
            if (!SetProperty(ref _filePath, value))
                return;

            // A preview is discarded only when the new path differs case-insensitively from the
            // loaded one, so re-entering the same path in another case keeps the rows and the
            // mapping.
            if (_packingListPreviewData != null && !string.Equals(_packingListPreviewData.FilePath, value, StringComparison.OrdinalIgnoreCase))
            {
                ClearPreviewState();
            }

            UpdateStatus();
            UpdateCommandState();
        }
    }

    public CargoType SelectedCargoType
    {
        get => _selectedCargoType;
        set
        {
            if (!SetProperty(ref _selectedCargoType, value))
                return;

            // IsStandardCargoType is computed from the selection, so its change has to be
            // announced by hand for bindings to refresh.
            OnPropertyChanged(nameof(IsStandardCargoType));
            UpdateStatus();
            UpdateCommandState();
        }
    }

    public Array CargoTypes { get; } = Enum.GetValues(typeof(CargoType));

    public ObservableCollection<StandardCargoColumnMappingItem> ColumnMappingList { get; } = new();

    public DataView? PreviewRows
    {
        get => _previewRows;
        private set => SetProperty(ref _previewRows, value);
    }

    public string PreviewSummary
    {
        get => _previewSummary;
        private set => SetProperty(ref _previewSummary, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// Only these three types are importable; for any other type CanImport returns false and the
    /// status explains why.
    /// </summary>
    public bool IsStandardCargoType =>
        SelectedCargoType == CargoType.Standard ||
        SelectedCargoType == CargoType.Pipe ||
        SelectedCargoType == CargoType.TowerSection;

    /// <summary>
    /// Convenience constructor that resolves the reader, the notifier and the file picker from the
    /// service locator, then forwards to the full constructor.
    /// </summary>
    public ImportCargoViewModel(
        DocumentContext documentContext,
        ICargoImportService cargoImportService)
        : this(
            documentContext,
            cargoImportService,
            ServiceLocator.Get<IPackingListPreviewReader>(),
            ServiceLocator.Get<IUserNotificationService>(),
            ServiceLocator.Get<IFilePicker>())
    {
    }

    public ImportCargoViewModel(
        DocumentContext documentContext,
        ICargoImportService cargoImportService,
        IPackingListPreviewReader packingListPreviewReader,
        IUserNotificationService userNotificationService,
        IFilePicker filePicker)
    {
        _documentContext = documentContext;
        _cargoImportService = cargoImportService;
        _packingListPreviewReader = packingListPreviewReader;
        _userNotificationService = userNotificationService;
        _filePicker = filePicker;
        
        // Creates one mapping item per field, in metadata order. Each item starts with only the
        // none option until a preview supplies headers.
        foreach (var field in StandardCargoImportFieldMetadata.GetOrderedFields())
        {
            var item = new StandardCargoColumnMappingItem(
                field,
                StandardCargoImportFieldMetadata.GetDisplayName(field),
                StandardCargoImportFieldMetadata.IsRequired(field),
                NoneOption);
            // Both handlers run on every selection change, so the Import button and the
            // missing-fields message stay in step with the mapping.
            item.SelectionChanged += () => UpdateCommandState();
            item.SelectionChanged += () => UpdateStatus();
            ColumnMappingList.Add(item);
        }

        BrowseCommand = new RelayCommand(BrowseFile);
        LoadPreviewCommand = new RelayCommand(LoadPreview, CanLoadPreview);
        ImportCommand = new RelayCommand(ExecuteImport, CanImport);
        CancelCommand = new RelayCommand(() => RequestClose?.Invoke(false));

        // Sets the initial status; command state needs no refresh yet because no file or preview
        // exists.
        UpdateStatus();
    }

    private void BrowseFile()
    {
        var filePath = _filePicker.PickPackingListFile();

        // A cancelled or blank pick leaves the current path and preview untouched.
        if (string.IsNullOrWhiteSpace(filePath))
            return;

        // Setting FilePath first clears any preview loaded for a different file before the new one
        // is read.
        FilePath = filePath;
        LoadPreview();
    }

    private bool CanLoadPreview()
    {
        return !string.IsNullOrWhiteSpace(FilePath);
    }

    private void LoadPreview()
    {
        // On failure the reader's message is shown in a dialog, the preview is wiped, and the same
        // message becomes the status.
        var (success, previewData, message) = _packingListPreviewReader.ReadFile(FilePath);
        if (!success)
        {
            _userNotificationService.ShowError(message!, "Import Units");
            ClearPreviewState();
            UpdateStatus(message);
            UpdateCommandState();
            return;
        }

        _packingListPreviewData = previewData;
        // Options are replaced first, which drops selections that are not among the new headers.
        // Auto-detection then overwrites every item's selection, so manual choices made for an
        // earlier file do not survive a reload.
        ApplyColumnOptions(_packingListPreviewData!.Headers);
        ApplyAutoDetectedMapping(_packingListPreviewData.Headers);
        PreviewRows = BuildPreviewDataView(_packingListPreviewData!);
        PreviewSummary = BuildPreviewSummary(_packingListPreviewData!);
        UpdateStatus();
        UpdateCommandState();
    }

    private void ExecuteImport()
    {
        // Checked here as well as in CanImport; a non-importable type only produces an info
        // message and nothing is imported.
        if (!IsStandardCargoType)
        {
            _userNotificationService.ShowInfo(
                $"{SelectedCargoType} import is not implemented yet. Standard, Pipe and TowerSection cargo are available now.",
                "Import Units");
            return;
        }

        // The preview data is non-null here, because CanImport requires a loaded preview with rows
        // before the command can run.
        var (success, summary, message) = _cargoImportService.ImportCargoList(
            Doc!,
            _packingListPreviewData!,
            BuildColumnMapping(),
            SelectedCargoType);
        if (!success)
        {
            _userNotificationService.ShowError(message ?? "Import cargoes failed!", "Import cargoes");
            UpdateStatus(message);
            return;
        }

        // With a summary, the message lists the counts on separate lines, e.g. "Rows: 10", "
        // Inserted: 9", " Failed: 1".
        var resultMessage = summary == null
            ? "Import completed."
            : $"Rows: {summary.ImportedRows}\n Inserted: {summary.InsertedCount}\n Failed: {summary.FailedCount}";
        _userNotificationService.ShowInfo(resultMessage, "Import cargoes");
        // The dialog closes only on success; after a failure it stays open and shows the message
        // in the status.
        RequestClose?.Invoke(true);
    }

    private bool CanImport()
    {
        // Import requires all of the following: an importable type, a preview with at least one
        // row, and every required field mapped. Optional fields may stay on the none option.
        if (IsStandardCargoType &&
            _packingListPreviewData?.Rows != null &&
            _packingListPreviewData.Rows.Count != 0 &&
            ColumnMappingList.Where(mapping => mapping.IsRequired).All(mapping => mapping.HasSelectedColumn))
        {
            return true;
        }

        return false;
    }

    private Dictionary<StandardCargoImportField, string?> BuildColumnMapping()
    {
        // Unmapped items are left out rather than mapped to null. Each field appears at most once
        // because there is one item per field.
        return ColumnMappingList
            .Where(columnMappingItem => columnMappingItem.HasSelectedColumn)
            .ToDictionary(
                columnMappingItem => columnMappingItem.Field,
                columnMappingItem => columnMappingItem.SelectedColumn);
    }

    private void ApplyColumnOptions(IReadOnlyList<string>? headers)
    {
        // Every item receives the same list, with the none option first so that it is always a
        // valid choice.
        var options = new List<string> { NoneOption };
        if (headers != null)
        {
            options.AddRange(headers);
        }

        foreach (var mapping in ColumnMappingList)
        {
            mapping.SetColumnOptions(options);
        }
    }

    private void ApplyAutoDetectedMapping(IEnumerable<string> headers)
    {
        foreach (var mapping in ColumnMappingList)
        {
            // Detection runs per field against all headers. A null or blank result leaves that
            // field on the none option.
            var detectedColumn = StandardCargoImportFieldMetadata.TryAutoDetectHeader(mapping.Field, headers);
            mapping.ApplyAutoDetectedSelection(detectedColumn);
        }
    }

    private DataView BuildPreviewDataView(PackingListPreviewData previewData)
    {
        var table = new DataTable();

        // Null headers or rows yield an empty table. Each row's cells fill the columns by
        // position.
        var headers = previewData.Headers ?? Array.Empty<string>();
        foreach (var header in headers)
        {
            table.Columns.Add(header);
        }

        var rows = previewData.Rows ?? Array.Empty<string[]>();
        var rowsToShow = rows.Take(PreviewRowLimit);

        foreach (var row in rowsToShow)
        {
            table.Rows.Add(row.Cast<object?>().ToArray());
        }

        return table.DefaultView;
    }

    private static string BuildPreviewSummary(PackingListPreviewData previewData)
    {
        // Tolerates null data: no rows gives a total of 0 and the "no data rows found" message.
        var totalRows = previewData?.Rows?.Count ?? 0;
        var visibleRows = Math.Min(totalRows, PreviewRowLimit);
        var fileName = Path.GetFileName(previewData?.FilePath ?? string.Empty);

        return totalRows == 0
                ? $"{fileName}: no data rows found."
                : $"{fileName}: {totalRows} rows loaded. Showing first {visibleRows}."
            ;
    }

    /// <summary>
    /// Returns to the no-preview state. The column options shrink to just the none option, which
    /// also resets every item's selection to none.
    /// </summary>
    private void ClearPreviewState()
    {
        _packingListPreviewData = null;
        PreviewRows = null;
        PreviewSummary = "Preview not loaded.";
        ApplyColumnOptions(Array.Empty<string>());
    }

    private void UpdateStatus()
    {
        UpdateStatus(null);
    }

    /// <summary>
    /// Checks run in priority order: explicit message, unsupported type, no preview, no rows,
    /// missing required fields, and finally ready. The first match sets StatusText.
    /// </summary>
    private void UpdateStatus(string? overrideMessage)
    {
        if (!string.IsNullOrWhiteSpace(overrideMessage))
        {
            StatusText = overrideMessage.Trim();
            return;
        }

        if (!IsStandardCargoType)
        {
            StatusText = $"{SelectedCargoType} import is not implemented yet. Standard, Pipe and TowerSection cargo are available now.";
            return;
        }

        if (_packingListPreviewData == null)
        {
            StatusText = "Select a packing list file and load the preview.";
            return;
        }

        if (_packingListPreviewData.Rows == null || _packingListPreviewData.Rows.Count == 0)
        {
            StatusText = "The selected file has no importable data rows.";
            return;
        }

        var missingRequiredFields = ColumnMappingList
            .Where(mapping => mapping.IsRequired && !mapping.HasSelectedColumn)
            .Select(mapping => mapping.DisplayName)
            .ToList();

        StatusText = missingRequiredFields.Count > 0
            ? $"Map required fields before importing: {string.Join(", ", missingRequiredFields)}"
            : "Column mapping is ready. Rows without BlockPath need Length/Width/Height; rows with BlockPath create linked cargo.";
    }

    /// <summary>
    /// Makes each RelayCommand re-evaluate its predicate. This must be called after any change to
    /// state read by CanLoadPreview or CanImport.
    /// </summary>
    private void UpdateCommandState()
    {
        (LoadPreviewCommand as RelayCommand)?.UpdateCanExecute();
        (ImportCommand as RelayCommand)?.UpdateCanExecute();
    }

    /// <summary>
    /// Maps one cargo field to one header column. The item starts with the none option as both its
    /// only choice and its selection.
    /// </summary>
    public sealed class StandardCargoColumnMappingItem : ModelBase
    {
        private readonly string _noneOption;
        private string? _autoDetectedColumn;
        private string? _selectedColumn;

        public StandardCargoImportField Field { get; }

        public string DisplayName { get; }

        public bool IsRequired { get; }

        public ObservableCollection<string> ColumnOptions { get; } = new();

        public event Action? SelectionChanged;

        public StandardCargoColumnMappingItem(StandardCargoImportField field, string displayName, bool isRequired, string noneOption)
        {
            Field = field;
            DisplayName = displayName;
            IsRequired = isRequired;
            _noneOption = noneOption;
            _selectedColumn = noneOption;
            ColumnOptions.Add(noneOption);
        }

        public string? SelectedColumn
        {
            get => _selectedColumn;
            set
            {
                if (!SetProperty(ref _selectedColumn, value))
                    return;

                OnPropertyChanged(nameof(HasSelectedColumn));
                OnPropertyChanged(nameof(DetectionStatus));
                SelectionChanged?.Invoke();
            }
        }

        /// <summary>
        /// True only for a non-blank value that is not the none option, compared ordinally.
        /// </summary>
        public bool HasSelectedColumn =>
            !string.IsNullOrWhiteSpace(SelectedColumn) &&
            !string.Equals(SelectedColumn, _noneOption, StringComparison.Ordinal);

        /// <summary>
        /// An unmapped item shows Required or Optional. A mapped item shows Auto-detected when its
        /// selection equals the detected header ignoring case, otherwise Manual; e.g. detected
        /// "Weight" but chosen "Length" gives Manual.
        /// </summary>
        public string DetectionStatus =>
            !HasSelectedColumn
                ? IsRequired ? "Required" : "Optional"
                : !string.Equals(SelectedColumn, _autoDetectedColumn, StringComparison.OrdinalIgnoreCase)
                    ? "Manual"
                    : "Auto-detected";

        public void SetColumnOptions(IEnumerable<string>? options)
        {
            ColumnOptions.Clear();
            foreach (var option in options ?? Array.Empty<string>())
            {
                ColumnOptions.Add(option);
            }

            // After the options are replaced, a selection missing from the new list falls back to
            // the none option, which raises SelectionChanged.
            if (!ColumnOptions.Contains(SelectedColumn!))
            {
                SelectedColumn = _noneOption;
            }
        }

        public void ApplyAutoDetectedSelection(string? detectedColumn)
        {
            // Stored before the selection is set, so DetectionStatus already reads Auto-detected
            // when the SelectedColumn setter raises its notifications.
            _autoDetectedColumn = detectedColumn;
            SelectedColumn = string.IsNullOrWhiteSpace(detectedColumn) ? _noneOption : detectedColumn;
            // Raised again because an unchanged selection skips the setter's notifications, even
            // though the detected column may have changed.
            OnPropertyChanged(nameof(DetectionStatus));
        }
    }
}
