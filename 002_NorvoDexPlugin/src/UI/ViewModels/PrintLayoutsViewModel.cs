/*
 * Builds the state of a dialog that picks which layouts to export and how each is printed. Each
 * `LayoutPrintInfo` becomes a row whose orientation and scale are preset from its size.
 * `PrintLayoutsViewModel` owns the ordered rows, listens to each row's selection to refresh the
 * summary and the export state, and lets rows be reordered. Export raises `RequestClose(true)`
 * only when a row is selected. The caller then calls `CreateJob` with a path, which turns the
 * selected rows, in their current order, into the pages of a `LayoutPrintJob`.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using NorvoDex.Core.Dto.LayoutPrintDto;
using NorvoDex.Core.Models;
using Eto.Forms;

namespace NorvoDex.Plugin.UI.ViewModels;

/// <summary>
/// Pairs an option value with the text shown for it in a picker.
/// </summary>
public sealed class PrintChoice<T>
{
    public PrintChoice(T value, string label)
    {
        Value = value;
        Label = label;
    }

    public T Value { get; }

    public string Label { get; }
}

public sealed class PrintLayoutRowViewModel : ModelBase
{
    private const double A4ShortSideMm = 210.0;
    private const double A4LongSideMm = 297.0;
    private const double PaperSizeToleranceMm = 1.0;

    private bool _isSelected = true;
    /// <summary>
    /// Paper size and colour start at A4 and display colours (the first printable member; none
    /// means "not chosen"), not a value taken from the layout.
    /// </summary>
    private LayoutPaperSize _paperSize = LayoutPaperSize.A4;
    private LayoutOrientation _orientation;
    private LayoutPrintScale _scale;
    private LayoutPrintColor _color = LayoutPrintColor.DisplayColor;
    private bool _rasterMode;

    public PrintLayoutRowViewModel(LayoutPrintInfo layout)
    {
        LayoutId = layout.Id;
        Name = layout.Name;
        // The `0.#` format shows at most one decimal, so 209.97 displays as "210" and 210.45 as
        // "210.5".
        CurrentSize = $"{layout.WidthMillimeters:0.#} × {layout.HeightMillimeters:0.#} mm";
        // The comparison is strict, so a square layout counts as portrait.
        _orientation = layout.WidthMillimeters > layout.HeightMillimeters
            ? LayoutOrientation.Landscape
            : LayoutOrientation.Portrait;
        double shortSide = Math.Min(layout.WidthMillimeters, layout.HeightMillimeters);
        double longSide = Math.Max(layout.WidthMillimeters, layout.HeightMillimeters);
        // `ActualSize` is chosen only when both sides are within 1 mm of A4 in either orientation.
        // For example, 297 × 210 gives a short side of 210 and a long side of 297, both 0 off, so
        // `ActualSize`; 420 × 297 gives `FitToPage`. A side exactly 1 mm off also fails the strict
        // test.
        _scale = Math.Abs(shortSide - A4ShortSideMm) < PaperSizeToleranceMm
            && Math.Abs(longSide - A4LongSideMm) < PaperSizeToleranceMm
                ? LayoutPrintScale.ActualSize
                : LayoutPrintScale.FitToPage;
    }

    public Guid LayoutId { get; }

    public string Name { get; }

    public string CurrentSize { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public LayoutPaperSize PaperSize
    {
        get => _paperSize;
        set => SetProperty(ref _paperSize, value);
    }

    public LayoutOrientation Orientation
    {
        get => _orientation;
        set => SetProperty(ref _orientation, value);
    }

    public LayoutPrintScale Scale
    {
        get => _scale;
        set => SetProperty(ref _scale, value);
    }

    public LayoutPrintColor Color
    {
        get => _color;
        set => SetProperty(ref _color, value);
    }

    public bool RasterMode
    {
        get => _rasterMode;
        set => SetProperty(ref _rasterMode, value);
    }

    /// <summary>
    /// Copies the row's current print settings; `Name` and `IsSelected` are not part of the
    /// options.
    /// </summary>
    public LayoutPrintOptions ToOptions()
    {
        return new LayoutPrintOptions
        {
            LayoutId = LayoutId,
            PaperSize = PaperSize,
            Orientation = Orientation,
            Scale = Scale,
            Color = Color,
            RasterMode = RasterMode
        };
    }
}

public sealed class PrintLayoutsViewModel : ModelBase
{
    private bool _openPdfAfterSave;

    public event Action<bool>? RequestClose;

    /// <summary>
    /// A plain auto-property that does not go through `SetProperty`; its default of 300 matches one
    /// entry of `Resolutions`.
    /// </summary>
    public int Dpi { get; set; } = 300;

    public int[] Resolutions { get; } = [150, 300, 600];

    public PrintChoice<LayoutPaperSize>[] PaperSizes { get; } =
    [
        new(LayoutPaperSize.A4, "A4"),
        new(LayoutPaperSize.Layout, "Layout size")
    ];

    public PrintChoice<LayoutOrientation>[] Orientations { get; } =
    [
        new(LayoutOrientation.Portrait, "Portrait"),
        new(LayoutOrientation.Landscape, "Landscape")
    ];

    public PrintChoice<LayoutPrintScale>[] Scales { get; } =
    [
        new(LayoutPrintScale.ActualSize, "Actual size (1:1)"),
        new(LayoutPrintScale.FitToPage, "Fit to page")
    ];

    public PrintChoice<LayoutPrintColor>[] Colors { get; } =
    [
        new(LayoutPrintColor.DisplayColor, "Display colors"),
        new(LayoutPrintColor.BlackAndWhite, "Black and white")
    ];

    public PrintLayoutsViewModel(IEnumerable<LayoutPrintInfo> layouts)
    {
        Layouts = new ObservableCollection<PrintLayoutRowViewModel>(layouts.Select(layout => new PrintLayoutRowViewModel(layout)));

        SelectAllCommand = new RelayCommand(() => SelectAll(true));
        ClearCommand = new RelayCommand(() => SelectAll(false));
        // The export command is enabled through `CanExport`, and `Export` checks it again before
        // closing.
        ExportCommand = new RelayCommand(Export, () => CanExport);
        CancelCommand = new RelayCommand(() => RequestClose?.Invoke(false));

        // Handlers attach only to the rows present at construction. `MoveLayout` reorders with
        // `Move`, which keeps the same row objects, so their handlers stay valid.
        foreach (PrintLayoutRowViewModel row in Layouts)
        {
            row.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName != nameof(PrintLayoutRowViewModel.IsSelected))
                {
                    return;
                }

                // Only selection changes affect the summary and export availability. The export
                // command's enabled state is refreshed after `CanExport` because its predicate
                // reads that property.
                OnPropertyChanged(nameof(SelectionSummary));
                OnPropertyChanged(nameof(CanExport));
                ((RelayCommand)ExportCommand).UpdateCanExecute();
            };
        }
    }

    public ICommand SelectAllCommand { get; }

    public ICommand ClearCommand { get; }

    public ICommand ExportCommand { get; }

    public ICommand CancelCommand { get; }

    public ObservableCollection<PrintLayoutRowViewModel> Layouts { get; }

    public bool OpenPdfAfterSave
    {
        get => _openPdfAfterSave;
        set => SetProperty(ref _openPdfAfterSave, value);
    }

    public string SelectionSummary
    {
        get
        {
            int checkedCount = Layouts.Count(row => row.IsSelected);
            return $"{checkedCount} of {Layouts.Count} layouts selected";
        }
    }

    public bool CanExport => Layouts.Any(row => row.IsSelected);

    public void SelectAll(bool selected)
    {
        foreach (PrintLayoutRowViewModel row in Layouts)
        {
            row.IsSelected = selected;
        }
    }

    /// <summary>
    /// `target` null means move to the end; otherwise the row goes before or after `target`. When
    /// moving down, removing the row first shifts later items up by one, hence the decrement. For
    /// rows A,B,C,D, moving A after C gives 0 → 3 → 2, so B,C,A,D. Moving A before B gives new
    /// index 0, equal to the old one, so false. The method also returns false when the row, or a
    /// non-null target, is not in the list.
    /// </summary>
    public bool MoveLayout(PrintLayoutRowViewModel row, PrintLayoutRowViewModel? target, bool insertAfter)
    {
        int oldIndex = Layouts.IndexOf(row);
        if (oldIndex < 0 || target is not null && !Layouts.Contains(target))
        {
            return false;
        }

        int newIndex = target is null ? Layouts.Count : Layouts.IndexOf(target) + (insertAfter ? 1 : 0);
        if (oldIndex < newIndex)
        {
            newIndex--;
        }

        if (oldIndex == newIndex)
        {
            return false;
        }

        Layouts.Move(oldIndex, newIndex);
        return true;
    }

    private void Export()
    {
        if (CanExport)
        {
            RequestClose?.Invoke(true);
        }
    }

    /// <summary>
    /// Throws when nothing is selected. Pages follow the current display order of the selected
    /// rows.
    /// </summary>
    public LayoutPrintJob CreateJob(string filePath)
    {
        if (!CanExport)
        {
            throw new InvalidOperationException("Select at least one layout to print.");
        }

        return new LayoutPrintJob
        {
            FilePath = filePath,
            Dpi = Dpi,
            OpenPdfAfterSave = OpenPdfAfterSave,
            Pages = Layouts.Where(row => row.IsSelected).Select(row => row.ToOptions()).ToArray()
        };
    }
}
