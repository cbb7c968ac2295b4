/*
 * Drives a dialog for choosing, on one spreader, two top and two bottom lifting points, a shackle
 * per level and a top wire length. The constructor gets the spreader's projected geometry from the
 * service, builds the candidate points from the spreader option's X lists, restores any saved
 * selection and then computes the apex of the top wire triangle. Clicks go through SelectPoint,
 * which keeps at most two points per level, one on each side of the projection's centre. Top
 * changes and wire length edits recompute the apex, and selection changes raise RenderInvalidated
 * for the view. Save sends only X positions and shackle keys to the service and closes on success.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using NorvoDex.Core.Config;
using NorvoDex.Core.Dto.CargoDto;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Models;
using NorvoDex.Core.Models.Cargo;
using NorvoDex.Core.Utils;
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Rhino.Service.Abstraction;
using Eto.Forms;
using Rhino;

namespace NorvoDex.Plugin.UI.ViewModels
{
    public sealed class SpreaderLiftingPointViewModel : ModelBase
    {
        private const int MaxPointsPerLevel = 2;
        private const double DefaultTopWireLengthMm = 5000;
        private const string NotificationTitle = "Spreader Lifting Points";
        /// <summary>
        /// Tolerance for treating two X positions as equal, used both to match saved points to
        /// candidates and to decide whether a point sits on the centre line.
        /// </summary>
        private const double PositionToleranceMm = 2.3283064365386963e-10;
        
        private readonly ISpreaderLiftingPointService _spreaderLiftingPointService;
        private readonly IUserNotificationService _notificationService;
        private readonly RhinoDoc _doc;
        private readonly SpecialCargo _cargo;
        private readonly SpreaderOptionItem _spreader;
        
        public string Title { get; }
        public ObjectGeometryProjection Projection { get; }
        public IReadOnlyList<ShackleOptionItem> ShackleOptions { get; }
        /// <summary>
        /// Every candidate point of both levels, top ones first, numbered from 1 in the order
        /// BuildSpreaderLiftingPoints adds them.
        /// </summary>
        public ObservableCollection<SpreaderLiftingPoint> FixedPoints { get; } = new();
        private ShackleOptionItem _selectedTopShackle = ShackleOptionItem.None;
        public ShackleOptionItem SelectedTopShackle
        {
            get => _selectedTopShackle;
            set => SetProperty(ref _selectedTopShackle, value);
        }

        private ShackleOptionItem _selectedBottomShackle = ShackleOptionItem.None;
        public ShackleOptionItem SelectedBottomShackle
        {
            get => _selectedBottomShackle;
            set => SetProperty(ref _selectedBottomShackle, value);
        }

        public NumericInput TopWireLength { get; } = new();

        /// <summary>
        /// Rounds the projected length to whole millimetres before formatting it with the "0.00"
        /// pattern.
        /// </summary>
        public string SpreaderLengthText => StringUtils.FormatDouble(MathUtils.Round(Projection.LengthMm, 0), "0.00");
        public string SpreaderHeightText => StringUtils.FormatDouble(MathUtils.Round(Projection.HeightMm, 0), "0.00");

        /// <summary>
        /// Selected points per level, in the order they were chosen; index 0 is the oldest and is
        /// the one SelectPoint evicts when the level is full.
        /// </summary>
        private readonly List<SpreaderLiftingPoint> _selectedTop = new();
        private readonly List<SpreaderLiftingPoint> _selectedBottom = new();

        /// <summary>
        /// Half the X distance between the two selected top points, or 0 unless exactly two are
        /// selected.
        /// </summary>
        public double TopHalfSpanMm { get; private set; }
        public double TopZMm { get; private set; }
        public double BottomZMm { get; private set; }

        /// <summary>
        /// Apex of the lifting triangle: iso-sceles apex above the top pair, with
        /// both top legs equal to TopWireLength. Where ApexZMm - TopZMm is
        /// sqrt(TopWireLength^2 - (TopHalfSpanMm)^2).
        /// </summary>
        public double ApexXMm { get; private set; }
        public double ApexZMm { get; private set; }
        public double ApexAngleDeg { get; private set; }
        public bool HasApex => ApexAngleDeg > 0;
        /// <summary>
        /// Formatted with the invariant culture to one optional decimal, e.g. 34.9°; shows a dash
        /// while there is no apex.
        /// </summary>
        public string ApexAngleText => HasApex ? ApexAngleDeg.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "°" : "–";

        public ICommand SaveCommand { get; }
        public ICommand CloseCommand { get; }

        /// <summary>
        /// Raised with true after a successful save and with false from CloseCommand.
        /// </summary>
        public event Action<bool> RequestClose;
        public event Action RenderInvalidated;

        public SpreaderLiftingPointViewModel(
            ISpreaderLiftingPointService spreaderLiftingPointService,
            IUserNotificationService notificationService,
            RhinoDoc doc,
            SpecialCargo cargo,
            SpreaderOptionItem spreaderOption,
            double topWireLengthMm)
        {
            _spreaderLiftingPointService = spreaderLiftingPointService ?? throw new ArgumentNullException(nameof(spreaderLiftingPointService));
            _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            // Only the cargo may be null; it is passed on to the service as is.
            _cargo = cargo;
            _spreader = spreaderOption ?? throw new ArgumentNullException(nameof(spreaderOption));

            Title = "Spreader Lifting Points - " + spreaderOption.DisplayLabel;
            ShackleOptions = ShackleOptionsConfigProvider.Get();
            Projection = _spreaderLiftingPointService.GetSpreaderProjectionView(doc, spreaderOption) ?? new ObjectGeometryProjection();
            // The points must exist before the saved selection is restored, because restoring
            // matches saved X values against FixedPoints.
            BuildSpreaderLiftingPoints(spreaderOption);
            InitializeSelection(_spreaderLiftingPointService.GetSavedSelection(doc, spreaderOption, cargo));

            SaveCommand = new RelayCommand(Save);
            CloseCommand = new RelayCommand(() => RequestClose?.Invoke(false));
            TopWireLength.PropertyChanged += OnTopWireLengthChanged;

            // A non-positive wire length falls back to 5000 mm.
            topWireLengthMm = topWireLengthMm > 0 ? topWireLengthMm : DefaultTopWireLengthMm;
            TopWireLength.Input = StringUtils.FormatDouble(MathUtils.Round(topWireLengthMm, 0), "0.00");
            // Computes the apex from the restored top pair and the wire length just set.
            RecomputeApex();
        }

        public bool IsSelected(SpreaderLiftingPoint point)
        {
            // A null point counts as not selected.
            return point != null && SelectionFor(point.IsTop).Contains(point);
        }

        public void SelectPoint(SpreaderLiftingPoint point)
        {
            if (point == null) return;

            var selection = SelectionFor(point.IsTop);
            // Clicking a selected point deselects it; otherwise the new point replaces a selected
            // point on the same side or, if there is none and the level already holds two, the
            // oldest one. E.g. with the centre at X 0 and [-2000, 2000] selected, clicking 2500
            // replaces 2000, giving [-2000, 2500].
            if (!selection.Remove(point))
            {
                var opposite = selection.FirstOrDefault(selectedPoint => IsOnSameSide(selectedPoint, point));
                if (opposite != null)
                {
                    selection.Remove(opposite);
                }
                else if (selection.Count >= MaxPointsPerLevel)
                {
                    selection.RemoveAt(0);
                }

                selection.Add(point);
            }

            // Only the top pair shapes the apex, and RecomputeApex also invalidates the render.
            if (point.IsTop) RecomputeApex();
            else InvalidateRender();
        }

        private List<SpreaderLiftingPoint> SelectionFor(bool isTop) => isTop ? _selectedTop : _selectedBottom;

        private bool IsOnSameSide(SpreaderLiftingPoint first, SpreaderLiftingPoint second)
        {
            return SideOfSpreader(first) == SideOfSpreader(second);
        }

        private int SideOfSpreader(SpreaderLiftingPoint point)
        {
            double centerX = ((Projection.MinXMm) + (Projection.MaxXMm)) / 2.0;
            var offset = point.XMm - centerX;
            // Returns -1 left of the projection's centre, 1 right of it and 0 within the tolerance
            // of it, so two centred points count as the same side.
            return Math.Abs(offset) < PositionToleranceMm ? 0 : Math.Sign(offset);
        }

        /// <summary>Real Z (mm) for a point: top → TopZMm, bottom → BottomZMm.</summary>
        public double ZForMm(SpreaderLiftingPoint point)
        {
            return point.IsTop ? TopZMm : BottomZMm;
        }

        private void InitializeSelection(SpreaderLiftingSelection saved)
        {
            // Unknown or missing shackle keys resolve to ShackleOptionItem.None; keys are compared
            // case-insensitively.
            SelectedTopShackle = ResolveShackleOption(saved?.TopShackleKey);
            SelectedBottomShackle = ResolveShackleOption(saved?.BottomShackleKey);

            if (saved != null)
            {
                RestoreLevel(_selectedTop, isTop: true, saved.TopPoints);
                RestoreLevel(_selectedBottom, isTop: false, saved.BottomPoints);
            }

            // A level with nothing restored gets the default pair.
            if (_selectedTop.Count == 0) _selectedTop.AddRange(GetDefaultPair(isTop: true));
            if (_selectedBottom.Count == 0) _selectedBottom.AddRange(GetDefaultPair(isTop: false));
        }

        private ShackleOptionItem ResolveShackleOption(string key)
        {
            return ShackleOptions.FirstOrDefault(option => string.Equals(option.Key, key, StringComparison.OrdinalIgnoreCase))
                   ?? ShackleOptionItem.None;
        }

        private IEnumerable<SpreaderLiftingPoint> GetDefaultPair(bool isTop)
        {
            // Defaults to the first and last candidate of the level in list order; one candidate
            // gives one point, and none gives an empty level.
            var points = FixedPoints.Where(p => p.IsTop == isTop).ToList();
            if (points.Count == 0) yield break;

            yield return points.First();
            if (points.Count > 1) yield return points.Last();
        }

        private void RestoreLevel(List<SpreaderLiftingPoint> selection, bool isTop, List<SpreaderSelectedPoint> saved)
        {
            if (saved == null) return;

            foreach (var savedPoint in saved)
            {
                // Stops at two points. Each saved X claims at most one unused candidate, and a
                // saved X with no candidate within tolerance is skipped.
                if (selection.Count >= MaxPointsPerLevel) return;

                var point = FixedPoints.FirstOrDefault(p =>
                    p.IsTop == isTop &&
                    !selection.Contains(p) &&
                    Math.Abs(p.XMm - savedPoint.XMm) < PositionToleranceMm);
                if (point != null)
                {
                    selection.Add(point);
                }
            }
        }

        private void Save()
        {
            // Saving needs exactly two points per level; on error the dialog stays open.
            if (_selectedTop.Count != 2 || _selectedBottom.Count != 2)
            {
                _notificationService.ShowError("Select 2 top and 2 bottom lifting points.", NotificationTitle);
                return;
            }

            // Only X positions are stored; null shackle selections are written as the key "None".
            var selection = new SpreaderLiftingSelection
            {
                TopPoints = _selectedTop.Select(ToSelectedPoint).ToList(),
                BottomPoints = _selectedBottom.Select(ToSelectedPoint).ToList(),
                TopShackleKey = SelectedTopShackle?.Key ?? "None",
                BottomShackleKey = SelectedBottomShackle?.Key ?? "None"
            };

            var (success, error) = _spreaderLiftingPointService.SaveSelectedLiftingPoints(_doc, _spreader, selection, _cargo);
            if (!success)
            {
                // Falls back to a generic message when the service gives no error text.
                _notificationService.ShowError(error ?? "Failed to save spreader lifting points.", NotificationTitle);
                return;
            }

            RequestClose?.Invoke(true);
        }

        private static SpreaderSelectedPoint ToSelectedPoint(SpreaderLiftingPoint point)
        {
            return new SpreaderSelectedPoint { XMm = point.XMm };
        }

        private void OnTopWireLengthChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Reacts only to changes of the parsed Value, not to other NumericInput property
            // changes.
            if (e.PropertyName == nameof(NumericInput.Value))
            {
                RecomputeApex();
            }
        }

        private void RecomputeApex()
        {
            if (_selectedTop.Count == 2)
            {
                var span = Math.Abs(_selectedTop[1].XMm - _selectedTop[0].XMm);
                TopHalfSpanMm = span / 2.0;
            }
            else
            {
                TopHalfSpanMm = 0;
            }

            var wire = TopWireLength.Value ?? 0;
            // The wire must be longer than the half-span for the square root and asin to be
            // defined; a null wire counts as 0 and so gives no apex. E.g. top points at -1500 and
            // 1500 with a 5000 mm wire: half-span 1500, apex X 0, apex Z TopZMm + sqrt(5000² -
            // 1500²) ≈ TopZMm + 4769.7, angle 2·asin(0.3) ≈ 34.9°.
            if (_selectedTop.Count == 2 && TopHalfSpanMm > 0 && wire > TopHalfSpanMm)
            {
                ApexXMm = (_selectedTop[0].XMm + _selectedTop[1].XMm) / 2.0;
                ApexZMm = TopZMm + Math.Sqrt(wire * wire - TopHalfSpanMm * TopHalfSpanMm);
                // Full angle between the two wires at the apex:
                // theta = 2*asin(HALF/L).
                var thetaRad = 2.0 * Math.Asin(TopHalfSpanMm / wire);
                ApexAngleDeg = MathUtils.RadiansToAngle(thetaRad);
            }
            else
            {
                // Only the angle is reset; ApexXMm and ApexZMm keep their last values, so HasApex
                // must be checked before using them.
                ApexAngleDeg = 0;
            }

            // These properties are raised by hand because their private setters do not notify.
            OnPropertyChanged(nameof(TopHalfSpanMm));
            OnPropertyChanged(nameof(ApexXMm));
            OnPropertyChanged(nameof(ApexZMm));
            OnPropertyChanged(nameof(ApexAngleDeg));
            OnPropertyChanged(nameof(HasApex));
            OnPropertyChanged(nameof(ApexAngleText));
            InvalidateRender();
        }

        private void BuildSpreaderLiftingPoints(SpreaderOptionItem spreader)
        {
            // Top points sit below the projection's top by the spreader's drop, and bottom points
            // sit above its bottom by its raise.
            TopZMm = Projection.MaxZMm - spreader.TopPointDropMm;
            BottomZMm = Projection.MinZMm + spreader.BottomPointRaiseMm;

            // One counter spans both levels, so bottom indices continue after the top ones.
            var index = 1;
            AddLevel(isTop: true, spreader.TopPointsMm, ref index);
            AddLevel(isTop: false, spreader.BottomPointsMm, ref index);
        }

        private void AddLevel(bool isTop, IReadOnlyList<double> pointsXMm, ref int index)
        {
            foreach (var xMm in pointsXMm)
            {
                FixedPoints.Add(new SpreaderLiftingPoint(index++, xMm, isTop));
            }
        }

        private void InvalidateRender()
        {
            RenderInvalidated?.Invoke();
        }
    }
}
