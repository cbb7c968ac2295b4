/*
 * Edits the lifting points of one cargo against that cargo's geometry projection. The constructor
 * loads the projection, seeds the COG inputs from it, then loads the saved points as clones or
 * falls back to calculated defaults. Points added to Points get a PropertyChanged handler that
 * clamps their coordinates to the projection's min/max bounds and raises RenderInvalidated;
 * removed points are unhooked. Save rejects an empty list, sends the service a cloned set with the
 * shackle key and raises RequestClose(true) only when the service reports success. Cancel raises
 * RequestClose(false).
 */
using NorvoDex.Core.Config;
using NorvoDex.Core.Dto.CargoDto;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Models;
using NorvoDex.Core.Models.Cargo;
using NorvoDex.Core.Service.Cargo;
using NorvoDex.Core.Utils;
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Rhino.Service.Abstraction;
using Eto.Forms;
using Rhino;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace NorvoDex.Plugin.UI.ViewModels;

public sealed class CargoLiftingPointViewModel : ModelBase
{
    private const string NotificationTitle = "Lifting Points";
    private readonly ICargoLiftingPointService _cargoLiftingPointService;
    private readonly IUserNotificationService _notificationService;
    private readonly RhinoDoc _doc;
    private readonly Guid _cargoId;
    /// <summary>
    /// Re-entrancy guard: clamping assigns X, Y and Z, which can raise PropertyChanged again, and
    /// this flag keeps those nested calls from clamping again.
    /// </summary>
    private bool _clampingPoint;
    private ShackleOptionItem _selectedShackle = ShackleOptionItem.None;
    private LiftingPoint? _selectedPoint;

    public string Title { get; }
    public NumericInput CogX { get; } = new();
    public NumericInput CogY { get; } = new();
    public NumericInput CogZ { get; } = new();
    public ObservableCollection<LiftingPoint> Points { get; } = [];
    public ObjectGeometryProjection Projection { get; }
    /// <summary>
    /// An empty or unparsed input reads as 0.0.
    /// </summary>
    public double CogXMm => CogX.Value ?? 0.0;
    public double CogYMm => CogY.Value ?? 0.0;
    public double CogZMm => CogZ.Value ?? 0.0;
    public IReadOnlyList<ShackleOptionItem> ShackleOptions { get; }

    public ShackleOptionItem SelectedShackle
    {
        get => _selectedShackle;
        set => SetProperty(ref _selectedShackle, value);
    }

    public LiftingPoint? SelectedPoint
    {
        get => _selectedPoint;
        set
        {
            // Rendering is requested only when the selection actually changes.
            if (SetProperty(ref _selectedPoint, value))
                InvalidateRender();
        }
    }

    public ICommand ResetDefaultCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }

    public event Action<bool>? RequestClose;
    public event Action? RenderInvalidated;

    public CargoLiftingPointViewModel(
        ICargoLiftingPointService cargoLiftingPointService,
        IUserNotificationService notificationService,
        RhinoDoc doc,
        SpecialCargo cargo)
    {
        _cargoLiftingPointService = cargoLiftingPointService ?? throw new ArgumentNullException(nameof(cargoLiftingPointService));
        _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));

        if (cargo is null)
            throw new ArgumentNullException(nameof(cargo));

        _cargoId = cargo.Id;
        Title = $"Add / Edit Unit Lifting Points - {cargo.Items}";

        ShackleOptions = ShackleOptionsConfigProvider.Get();

        // A null projection is replaced by an empty one so later bounds and COG reads have an
        // object to use.
        Projection = _cargoLiftingPointService.GetCargoProjectionView(_doc, _cargoId)
                     ?? new ObjectGeometryProjection();

        ResetDefaultCommand = new RelayCommand(SetDefaultPoints);
        SaveCommand = new RelayCommand(SaveSetLiftingPoints);
        CancelCommand = new RelayCommand(() => RequestClose?.Invoke(false));

        // Subscribed before loading, so the points added during loading get their per-point
        // handler through OnPointsChanged.
        Points.CollectionChanged += OnPointsChanged;

        SyncCargoCog();
        LoadSavedPointsOrSeedDefaults();
    }

    /// <summary>
    /// Coordinates are rounded to whole millimetres with Math.Round's default to-even rule, e.g.
    /// 1234.6 gives 1235 and 2.5 gives 2; the point's hooked handler then clamps them if the point
    /// raises PropertyChanged.
    /// </summary>
    public void UpdateSelectedPoint(double xMm, double yMm, double zMm)
    {
        if (SelectedPoint is null)
            return;

        SelectedPoint.X = Math.Round(xMm);
        SelectedPoint.Y = Math.Round(yMm);
        SelectedPoint.Z = Math.Round(zMm);
    }

    private void SyncCargoCog()
    {
        // The inputs are filled once here; CogXMm, CogYMm and CogZMm afterwards read the inputs'
        // values, not the projection.
        CogX.Input = StringUtils.FormatDouble(MathUtils.Round(Projection.CogXMm, 0), "0.00");
        CogY.Input = StringUtils.FormatDouble(MathUtils.Round(Projection.CogYMm, 0), "0.00");
        CogZ.Input = StringUtils.FormatDouble(MathUtils.Round(Projection.CogZMm, 0), "0.00");
    }

    private void LoadSavedPointsOrSeedDefaults()
    {
        var saved = _cargoLiftingPointService.GetLocalLiftingPoints(_doc, _cargoId);
        // The shackle is resolved even when nothing is saved; a null or unknown key falls back to
        // ShackleOptionItem.None.
        SelectedShackle = ResolveShackleOption(saved?.ShackleKey);

        if (saved is null || saved.Points.Count == 0)
        {
            SetDefaultPoints();
            return;
        }

        // Editing works on clones of the saved points.
        ReplacePoints(saved.Points.Select(p => p.Clone()));
    }

    private ShackleOptionItem ResolveShackleOption(string? key)
    {
        return ShackleOptionsConfigProvider.Find(key) ?? ShackleOptionItem.None;
    }

    private void SetDefaultPoints()
    {
        // Reset throws away the current points and selects the first default point.
        var defaults = LiftingPointDefaultsCalculator.Create(Projection);
        ReplacePoints(defaults.Points);
    }

    private void ReplacePoints(IEnumerable<LiftingPoint> points)
    {
        Points.Clear();
        foreach (var point in points)
            Points.Add(point);
        // The first point is selected so the view has an active point; an empty list clears the
        // selection.
        SelectedPoint = Points.Count > 0 ? Points[0] : null;
    }

    private void SaveSetLiftingPoints()
    {
        // An empty set is rejected here, before the service is called.
        if (Points.Count == 0)
        {
            _notificationService.ShowError("Define at least one lifting point.", NotificationTitle);
            return;
        }

        var (success, message) = _cargoLiftingPointService.SaveLiftingPoints(
            _doc,
            _cargoId,
            BuildLiftingPointSet());

        if (!success)
        {
            // The service's message is shown when it supplies one, otherwise a generic text.
            _notificationService.ShowError(message ?? "Failed to save lifting points.", NotificationTitle);
            return;
        }

        RequestClose?.Invoke(true);
    }

    private void OnPointsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Keeps handler subscriptions matched to the items reported as removed or added by each
        // change.
        if (e.OldItems is not null)
        {
            foreach (LiftingPoint point in e.OldItems)
                point.PropertyChanged -= OnPointPropertyChanged;
        }

        if (e.NewItems is not null)
        {
            foreach (LiftingPoint point in e.NewItems)
                point.PropertyChanged += OnPointPropertyChanged;
        }

        InvalidateRender();
    }

    private void OnPointPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the outermost change clamps; the assignments inside the try re-enter this handler
        // with the flag set and fall through to the render request.
        if (!_clampingPoint && sender is LiftingPoint point)
        {
            _clampingPoint = true;
            try
            {
                // Each axis is limited separately to the projection's bounds for that axis.
                point.X = MathUtils.Clamp(point.X, Projection.MinXMm, Projection.MaxXMm);
                point.Y = MathUtils.Clamp(point.Y, Projection.MinYMm, Projection.MaxYMm);
                point.Z = MathUtils.Clamp(point.Z, Projection.MinZMm, Projection.MaxZMm);
            }
            finally
            {
                _clampingPoint = false;
            }
        }

        // A render is requested for every property change, nested ones included.
        InvalidateRender();
    }

    private LiftingPointSet BuildLiftingPointSet()
    {
        var points = new LiftingPointSet
        {
            ShackleKey = SelectedShackle?.Key ?? "None",
        };

        // The points are cloned so the saved set does not share objects with the editable list.
        foreach (var p in Points)
            points.Points.Add(p.Clone());

        return points;
    }

    private void InvalidateRender() => RenderInvalidated?.Invoke();
}
