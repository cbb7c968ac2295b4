/*
 * Draws a SOLAS visibility-line construction into the active Rhino document. Execute gathers ship
 * data from document keys, loaded cargo blocks and tank or compartment user strings, and derives
 * default obstruction points from the cargo bounds. It then lets the user accept or replace those
 * points, picks the highest deck at or below them and passes everything to the calculator. On
 * success all geometry is first built into a pending list. It is then added inside one undo record
 * on the "Visibility Line" layer, and only after every addition succeeds are the objects tagged by
 * an earlier run deleted. Every failure path returns a non-success Result, and most also print a
 * message on the command line.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using NorvoDex.Core.Dto.VisibilityLine;
using NorvoDex.Core.Service.Abstraction;
using NorvoDex.Core.Service.VisibilityLine;
using NorvoDex.Core.Utils;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using NorvoDex.Rhino.Utils.CargoUtils;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Color = System.Drawing.Color;

namespace NorvoDex.Rhino.Service;

public sealed class VisibilityLineService : IVisibilityLineService
{
    /// <summary>
    /// Also serves as the undo record label and as the prefix of every failure message written by
    /// ReportFailure.
    /// </summary>
    internal const string LayerName = "Visibility Line";
    /// <summary>
    /// Every object made through CreateAttributes carries this key with the value below, and
    /// IsGeneratedObject matches it exactly to find earlier results. Untagged objects are never
    /// deleted by this service.
    /// </summary>
    internal const string GeneratedTagKey = "NorvoDex.VisibilityLine.Generated";
    internal const string GeneratedTagValue = "1";

    /// <summary>
    /// Ship_Lpp is read in metres, while point coordinates such as the eye point are in
    /// millimetres, so lengths are scaled by this factor before they are mixed with geometry.
    /// </summary>
    private const double MillimetresPerMetre = 1000.0;

    private readonly IVisibilityLineCalculator _calculator;
    private readonly IHydrostaticService _hydrostaticService;
    private readonly ICargoService _cargoService;

    public VisibilityLineService(
        IVisibilityLineCalculator calculator,
        IHydrostaticService hydrostaticService,
        ICargoService cargoService)
    {
        _calculator = calculator;
        _hydrostaticService = hydrostaticService;
        _cargoService = cargoService;
    }

    public Result Execute(RhinoDoc doc)
    {
        // When this returns true, data is always set, which is why it is dereferenced with the
        // null-forgiving operator below.
        if (!TryResolveDocumentData(doc, out var data, out var error))
        {
            return ReportFailure(error);
        }

        var eyePoint = data!.EyePoint;
        var aftDraftPoint = data.AftDraftPoint;
        var forwardDraftPoint = data.ForwardDraftPoint;

        // Defaults are computed before prompting so the user can simply press Enter to accept
        // them.
        if (!TryResolveDefaultObstructionPoints(
                eyePoint,
                data.OnboardCargoBounds,
                aftDraftPoint,
                forwardDraftPoint,
                doc.ModelAbsoluteTolerance,
                out var defaultMax,
                out var defaultMin,
                out var defaultError))
        {
            return ReportFailure(defaultError);
        }

        // A cancel or other non-success prompt result is returned as it stands, without a
        // ReportFailure message. A badly pasted pair is reported inside TryGetPointPair.
        if (!TryGetPointPair(
                "Select or provide two obstruction points in order: max Y, then min Y. Paste format (x1,y1,z1),(x2,y2,z2)",
                "obstruction points",
                "Select obstruction point (min Y)",
                defaultMax,
                defaultMin,
                out var obstructionMaxY,
                out var obstructionMinY,
                out var result))
        {
            return result;
        }

        // The lower of the two obstruction heights bounds the deck search, so the projected
        // outline lies on a deck that is not above either obstruction point.
        if (!TryResolveTopProjectionZ(
                doc,
                Math.Min(obstructionMaxY.Z, obstructionMinY.Z),
                out var topProjectionZ,
                out var deckError))
        {
            return ReportFailure(deckError);
        }

        var input = new VisibilityLineCalculationInput
        {
            EyePoint = eyePoint,
            ObstructionPointMaxY = obstructionMaxY,
            ObstructionPointMinY = obstructionMinY,
            AftDraftPoint = aftDraftPoint,
            ForwardDraftPoint = forwardDraftPoint,
            ShipLppMetres = data.ShipLppMetres,
        };

        var calculation = _calculator.Calculate(input);
        if (!calculation.IsSuccess)
        {
            return ReportFailure(calculation.Message);
        }

        // The calculation success is checked again inside TryCreateOrReplace so that direct
        // internal callers get the same guard.
        if (!TryCreateOrReplace(doc, input, calculation, data, topProjectionZ, out var createError))
        {
            return ReportFailure(createError);
        }

        return Result.Success;
    }

    /// <summary>
    /// Stops at the first missing input, in this order: cargo bounds, Ship_Lpp, draft at AP, draft
    /// at FP, draft points, eye point. Each stop sets its own message.
    /// </summary>
    internal bool TryResolveDocumentData(RhinoDoc doc, out VisibilityLineDocumentData? data, out string error)
    {
        data = null;
        if (doc == null)
        {
            error = "No Rhino document is available.";
            return false;
        }

        var cargoBounds = new List<BoundingBox>();
        // Only cargos flagged Loaded whose id resolves to a block instance contribute. Others, and
        // instances whose main bounding box is invalid, are skipped without error.
        foreach (var cargo in _cargoService.LoadCargos(doc).Where(c => c.Loaded))
        {
            if (doc.Objects.FindId(cargo.Id) is not InstanceObject instanceObject)
            {
                continue;
            }

            var bounds = CargoUtils.GetMainCargoBoundingBox(instanceObject.InstanceDefinition, instanceObject.InstanceXform);
            if (bounds.IsValid)
            {
                cargoBounds.Add(bounds);
            }
        }

        if (cargoBounds.Count == 0)
        {
            error = "No onboard cargo with valid main geometry was found.";
            return false;
        }

        // Zero, negative, NaN or infinite lengths are rejected along with unparsable text.
        if (!TryParsePositiveDouble(DocumentUtils.GetDocumentKeyValue(doc, "Ship_Lpp"), out var shipLppMetres))
        {
            error = "Ship_Lpp is missing or invalid.";
            return false;
        }

        // Any exception or null from the tank lookup becomes an empty collection, so a missing
        // tank block only means the drafts are looked up in the compartment report instead.
        var tankUserStrings = ReadUserStringsSafe(() => _hydrostaticService.GetTankBlockUserStrings(doc));
        // Lazy, so the compartment report object is searched only if a draft is absent or invalid
        // in the tank strings. Once read, it is shared by both draft lookups.
        var compartment = new Lazy<NameValueCollection>(() => ReadUserStringsSafe(() =>
            DocumentUtils.FindCompartmentReportInstanceObject(doc)?.Attributes.GetUserStrings()));

        // Short-circuits: if the AP draft fails, the FP draft is never read and error holds the AP
        // message.
        if (!TryReadDraft("draft at AP", tankUserStrings, compartment, out var draftAp, out error) ||
            !TryReadDraft("draft at FP", tankUserStrings, compartment, out var draftFp, out error))
        {
            return false;
        }

        if (!VisibilityDraftPoints.TryCreate(shipLppMetres, draftAp, draftFp, out var aftDraftPoint, out var forwardDraftPoint))
        {
            error = "Could not build AP/FP draft points from Ship_Lpp and drafts.";
            return false;
        }

        var eyeText = DocumentUtils.GetDocumentKeyValue(doc, "Ship_EyePoint");
        // The parser's own error detail is discarded in favour of a fixed message naming the
        // expected millimetre format.
        if (!VisibilityLineCoordinateParser.TryParsePoint(eyeText, out var eyePoint, out _))
        {
            error = "Ship_EyePoint is missing or invalid (expected x,y,z in mm).";
            return false;
        }

        data = new VisibilityLineDocumentData(
            cargoBounds.ToArray(),
            shipLppMetres,
            draftAp,
            draftFp,
            eyePoint,
            aftDraftPoint,
            forwardDraftPoint);
        error = string.Empty;
        return true;
    }

    internal static bool TryResolveDefaultObstructionPoints(
        Point3d eyePoint,
        IEnumerable<BoundingBox> cargoBounds,
        Point3d aftDraftPoint,
        Point3d forwardDraftPoint,
        double tolerance,
        out Point3d obstructionMaxY,
        out Point3d obstructionMinY,
        out string error)
    {
        return VisibilityObstructionPointResolver.TryResolve(
            eyePoint,
            cargoBounds,
            aftDraftPoint,
            forwardDraftPoint,
            tolerance,
            out obstructionMaxY,
            out obstructionMinY,
            out error);
    }

    internal static bool TryResolveTopProjectionZ(
        RhinoDoc doc,
        double obstructionTopZ,
        out double topProjectionZ,
        out string error)
    {
        // Non-finite values and decks above the obstruction top are dropped, and a deck exactly at
        // that height is kept. Example: decks 5000, 12000 and 18000 with obstructionTopZ 15000
        // leave 5000 and 12000, so 12000 is chosen.
        var decks = DocumentUtils.GetVesselDecks(doc)
            .Where(value => IsFinite(value) && value <= obstructionTopZ)
            .ToArray();
        if (decks.Length == 0)
        {
            // Zero is only a placeholder, and callers must check the return value.
            topProjectionZ = 0;
            error = "Ship_DeckHeights has no valid deck at or below the obstruction points.";
            return false;
        }

        topProjectionZ = decks.Max();
        error = string.Empty;
        return true;
    }

    internal bool TryCreateOrReplace(
        RhinoDoc doc,
        VisibilityLineCalculationInput input,
        VisibilityLineCalculationResult result,
        VisibilityLineDocumentData data,
        double topProjectionZ,
        out string error)
    {
        if (!result.IsSuccess)
        {
            error = result.Message;
            return false;
        }

        // All geometry is built before the document is touched, so a build failure leaves existing
        // objects and layers unchanged.
        if (!TryBuildGeometry(doc, input, result, data, topProjectionZ, out var pending, out var buildError))
        {
            error = buildError;
            return false;
        }

        // Ids of the previous result are captured before anything is added, so the new tagged
        // objects are not in the delete list.
        var existing = doc.Objects.Where(IsGeneratedObject).Select(obj => obj.Id).ToArray();
        var added = new List<Guid>(pending.Count);
        // A zero record id means no undo record was started, and the finally block then skips
        // EndUndoRecord.
        var undoRecord = doc.BeginUndoRecord(LayerName);
        try
        {
            // A null layer aborts before any object is added.
            var layer = LayerUtils.FindLayerByFullPath(doc, LayerName, true, false);
            if (layer == null)
            {
                error = "Could not create layer 'Visibility Line'.";
                return false;
            }

            foreach (var item in pending)
            {
                // The attribute objects built earlier are modified in place to receive the layer
                // index.
                item.Attributes.LayerIndex = layer.Index;
                var id = doc.Objects.Add(item.Geometry, item.Attributes);
                // Guid.Empty means the add failed. Objects already added in this run are deleted
                // again so that no partial new result remains beside the old one.
                if (id == Guid.Empty)
                {
                    foreach (var addedId in added)
                    {
                        doc.Objects.Delete(addedId, true);
                    }

                    error = $"Could not add visibility-line object '{item.Attributes.Name}'.";
                    return false;
                }

                added.Add(id);
            }

            foreach (var id in existing)
            {
                // If an old object cannot be deleted, the newly added objects are removed before
                // failure is reported.
                if (!doc.Objects.Delete(id, true))
                {
                    foreach (var addedId in added)
                    {
                        doc.Objects.Delete(addedId, true);
                    }

                    error = "Could not replace the previous visibility-line result.";
                    return false;
                }
            }

            error = string.Empty;
            return true;
        }
        finally
        {
            // Runs on every exit path, including early failures inside the try, and the views are
            // redrawn each time.
            if (undoRecord != 0)
            {
                doc.EndUndoRecord(undoRecord);
            }

            doc.Views.Redraw();
        }
    }

    private static bool TryBuildGeometry(
        RhinoDoc doc,
        VisibilityLineCalculationInput input,
        VisibilityLineCalculationResult result,
        VisibilityLineDocumentData data,
        double topProjectionZ,
        out List<PendingObject> pending,
        out string error)
    {
        pending = new List<PendingObject>();
        // Millimetre Lpp drives the extents, offsets and text sizes below.
        var lppMillimetres = data.ShipLppMetres * MillimetresPerMetre;

        // A missing forward-sight intersection contributes double.MinValue so it can never win the
        // maximum. Its absence is rejected just after.
        var xValues = new[]
        {
            input.AftDraftPoint.X,
            input.ForwardDraftPoint.X,
            result.WaterlineIntersectionMaxY.X,
            result.WaterlineIntersectionMinY.X,
            result.LongitudinalEyeWaterlineIntersection?.X ?? double.MinValue,
        };
        // Waterline and rays run one Lpp past the furthest relevant X. Example: a furthest X of
        // 150000 mm with Lpp 120 m gives 270000 mm.
        var waterlineEndX = xValues.Max() + lppMillimetres;
        var rayEndX = waterlineEndX;

        if (!result.LongitudinalEyeWaterlineIntersection.HasValue)
        {
            error = "The forward sight line has no waterline intersection.";
            return false;
        }

        var sightWaterlinePoint = result.LongitudinalEyeWaterlineIntersection.Value;
        var sightVector = sightWaterlinePoint - input.EyePoint;
        // Only the horizontal length counts, so a purely vertical sight line is rejected by the
        // tolerance test.
        var sightLengthXy = Math.Sqrt(sightVector.X * sightVector.X + sightVector.Y * sightVector.Y);
        if (sightLengthXy <= doc.ModelAbsoluteTolerance)
        {
            error = "The forward sight line has no longitudinal length.";
            return false;
        }

        // Extends the eye line past the waterline point by a horizontal distance of max(2% of Lpp,
        // 20 × tolerance). Example: Lpp 120000 mm gives 2400 mm. With sightLengthXy 80000 the
        // multiplier is 1.03, so the line reaches 82400 mm horizontally.
        var longitudinalEyeLineMultiplier = 1.0 + Math.Max(
            lppMillimetres * 0.02,
            doc.ModelAbsoluteTolerance * 20.0) / sightLengthXy;
        var longitudinalEyePoint = input.EyePoint + longitudinalEyeLineMultiplier * sightVector;
        // Both sight rays and the AP-FP waterline must point towards +X and reach their end X.
        // Otherwise no point is produced and the build fails.
        if (!TryPointAtX(input.EyePoint, input.ObstructionPointMaxY - input.EyePoint, rayEndX, out var maxRayEnd) ||
            !TryPointAtX(input.EyePoint, input.ObstructionPointMinY - input.EyePoint, rayEndX, out var minRayEnd) ||
            !TryPointAtX(input.AftDraftPoint, input.ForwardDraftPoint - input.AftDraftPoint, waterlineEndX, out var draftWaterlineEnd))
        {
            error = "Visibility rays and AP-FP waterline must progress in the +X direction.";
            return false;
        }

        pending.Add(new PendingObject(
            new LineCurve(input.EyePoint, maxRayEnd),
            CreateAttributes("Visibility ray to obstruction point (max Y)", Color.Lime)));
        pending.Add(new PendingObject(
            new LineCurve(input.EyePoint, minRayEnd),
            CreateAttributes("Visibility ray to obstruction point (min Y)", Color.Lime)));
        pending.Add(new PendingObject(
            new LineCurve(input.AftDraftPoint, draftWaterlineEnd),
            CreateAttributes("AP-FP waterline", Color.Black)));
        pending.Add(new PendingObject(
            new LineCurve(input.EyePoint, longitudinalEyePoint),
            CreateAttributes("Longitudinal eye line", Color.Red)));
        pending.Add(new PendingObject(new Point(input.EyePoint), CreateAttributes("Eye point", Color.Red)));
        pending.Add(new PendingObject(new Point(sightWaterlinePoint), CreateAttributes("Forward sight waterline intersection", Color.Red)));

        // The blind sector is the 3D triangle from the eye to the two forward-plane intersections,
        // and it is filled with a hatch.
        var triangle = ClosedTriangle(input.EyePoint, result.ForwardPlaneIntersectionMaxY, result.ForwardPlaneIntersectionMinY);
        // Uses the first solid-fill pattern in the document's pattern table.
        var hatchPattern = doc.HatchPatterns.FirstOrDefault(pattern => pattern.FillType == HatchPatternFillType.Solid);
        if (hatchPattern == null)
        {
            error = "No solid hatch pattern is available in the document.";
            return false;
        }

        // Uses rotation 0 and scale 1, and only the first resulting hatch is kept.
        var hatches = Hatch.Create(new[] { (Curve)triangle }, hatchPattern.Index, 0.0, 1.0, doc.ModelAbsoluteTolerance);
        if (hatches == null || hatches.Length == 0)
        {
            error = "Could not create the three-dimensional blind-sector hatch.";
            return false;
        }

        pending.Add(new PendingObject(
            hatches[0],
            CreateAttributes("Visibility blind sector", Color.FromArgb(128, Color.Gray))));

        // The same triangle is flattened to the chosen deck height to give a plan view of the
        // blind sector.
        var eyeTop = new Point3d(input.EyePoint.X, input.EyePoint.Y, topProjectionZ);
        var maxTop = new Point3d(result.ForwardPlaneIntersectionMaxY.X, result.ForwardPlaneIntersectionMaxY.Y, topProjectionZ);
        var minTop = new Point3d(result.ForwardPlaneIntersectionMinY.X, result.ForwardPlaneIntersectionMinY.Y, topProjectionZ);
        pending.Add(new PendingObject(
            ClosedTriangle(eyeTop, maxTop, minTop),
            CreateAttributes("Projected blind-sector outline", Color.Black)));

        // The dimension plane is horizontal at the deck height, centred on the projected eye
        // point, so the blind angle is measured in plan.
        var plane = new Plane(eyeTop, Vector3d.XAxis, Vector3d.YAxis);
        var dimensionPoint = BlindAngleDimensionPoint(
            eyeTop,
            maxTop,
            minTop,
            Math.Max(input.ObstructionPointMaxY.X, input.ObstructionPointMinY.X),
            input.ForwardDraftPoint.X,
            lppMillimetres,
            doc.ModelAbsoluteTolerance);
        var angularDimension = AngularDimension.Create(
            doc.DimStyles.Current,
            plane,
            Vector3d.XAxis,
            eyeTop,
            maxTop,
            minTop,
            dimensionPoint);
        if (angularDimension == null)
        {
            error = "Could not create the top-view blind-zone angular dimension.";
            return false;
        }

        // Text height is max(1% of Lpp, 20 × tolerance), for example 1200 mm for a 120 m ship.
        angularDimension.TextHeight = Math.Max(lppMillimetres * 0.01, doc.ModelAbsoluteTolerance * 20.0);
        pending.Add(new PendingObject(angularDimension, CreateAttributes("Visibility blind-zone angle", Color.Black)));

        // The result note sits 2% of Lpp forward of and 3% of Lpp above the FP draft point, on a
        // vertical XZ plane so it reads in side view.
        var textPoint = new Point3d(
            input.ForwardDraftPoint.X + lppMillimetres * 0.02,
            input.ForwardDraftPoint.Y,
            input.ForwardDraftPoint.Z + lppMillimetres * 0.03);
        var text = new TextEntity
        {
            Plane = new Plane(textPoint, Vector3d.XAxis, Vector3d.ZAxis),
            PlainText = BuildText(result, data),
            DimensionStyleId = doc.DimStyles.Current.Id,
            TextHeight = Math.Max(lppMillimetres * 0.01, doc.ModelAbsoluteTolerance * 20.0),
            Justification = TextJustification.BottomLeft,
            DrawForward = true,
        };
        pending.Add(new PendingObject(text, CreateAttributes("SOLAS visibility-line result", Color.Blue)));

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Joins five lines with two-decimal invariant formatting, so the decimal separator is a point
    /// whatever the user's locale.
    /// </summary>
    private static string BuildText(VisibilityLineCalculationResult result, VisibilityLineDocumentData data)
    {
        return string.Join(
            "\n",
            "SOLAS Visibility Line",
            "Required: " + result.RequiredMetres.ToString("F2", CultureInfo.InvariantCulture) + " m",
            "Actual: " + result.ActualMetres.ToString("F2", CultureInfo.InvariantCulture) + " m",
            "Draft AP: " + data.DraftApMetres.ToString("F2", CultureInfo.InvariantCulture) + " m",
            "Draft FP: " + data.DraftFpMetres.ToString("F2", CultureInfo.InvariantCulture) + " m");
    }

    /// <summary>
    /// The first point is repeated at the end so the polyline is closed.
    /// </summary>
    private static PolylineCurve ClosedTriangle(Point3d first, Point3d second, Point3d third)
    {
        return new PolylineCurve(new[] { first, second, third, first });
    }

    /// <summary>
    /// Returns the arc placement point for the angular dimension. It lies along the plan bisector
    /// of the two legs and is pushed forward to an X ahead of the obstructions, so the label sits
    /// inside the blind angle.
    /// </summary>
    internal static Point3d BlindAngleDimensionPoint(
        Point3d center,
        Point3d first,
        Point3d second,
        double obstructionMaxX,
        double fpX,
        double lppMillimetres,
        double tolerance)
    {
        var firstDirection = first - center;
        var secondDirection = second - center;
        // Heights are zeroed so the directions and their bisector are horizontal.
        firstDirection.Z = 0.0;
        secondDirection.Z = 0.0;
        firstDirection.Unitize();
        secondDirection.Unitize();

        var bisector = firstDirection + secondDirection;
        // Unitize fails when the two directions cancel, for example when they are exactly
        // opposite, and the first leg direction is used instead.
        if (!bisector.Unitize())
        {
            bisector = firstDirection;
        }

        var minimumOffset = Math.Max(lppMillimetres * 0.08, tolerance * 20.0);
        // Example: Lpp 120000, obstructionMaxX 100000 and fpX 118000 give max(106000, 106000) =
        // 106000. With center.X 20000 the minimum offset of 9600 does not raise it, and a bisector
        // X of 0.9 gives an offset of 86000 / 0.9 ≈ 95556.
        var xLimit = Math.Max(obstructionMaxX + lppMillimetres * 0.05, fpX - lppMillimetres * 0.1);
        xLimit = Math.Max(xLimit, center.X + minimumOffset);
        // If the bisector does not point forward, the point is placed at the minimum offset along
        // it instead of solving for xLimit.
        var offset = bisector.X > tolerance ? (xLimit - center.X) / bisector.X : minimumOffset;
        return center + offset * bisector;
    }

    private static ObjectAttributes CreateAttributes(string name, Color color)
    {
        // Colour comes from the object, so the layer colour does not override the per-item colours
        // chosen in TryBuildGeometry.
        var attributes = new ObjectAttributes
        {
            Name = name,
            Space = ActiveSpace.ModelSpace,
            ColorSource = ObjectColorSource.ColorFromObject,
            ObjectColor = color,
        };
        attributes.SetUserString(GeneratedTagKey, GeneratedTagValue);
        return attributes;
    }

    /// <summary>
    /// Solves origin + t × direction for X equal to targetX. Example: origin X 10000, direction X
    /// 5000 and target 30000 give t = 4. Backward directions and targets behind the origin return
    /// false.
    /// </summary>
    private static bool TryPointAtX(Point3d origin, Vector3d direction, double targetX, out Point3d point)
    {
        point = Point3d.Unset;
        if (direction.X <= 0.0)
        {
            return false;
        }

        var multiplier = (targetX - origin.X) / direction.X;
        if (multiplier < 0.0)
        {
            return false;
        }

        point = origin + multiplier * direction;
        return point.IsValid;
    }

    private static bool TryReadDraft(
        string key,
        NameValueCollection primary,
        Lazy<NameValueCollection> fallback,
        out double value,
        out string error)
    {
        error = string.Empty;
        // The primary collection is tried first. The fallback's Lazy value is only forced when the
        // primary entry is missing or invalid.
        if (TryParsePositiveDouble(primary[key], out value) || TryParsePositiveDouble(fallback.Value[key], out value))
        {
            return true;
        }

        error = $"{key} is missing or invalid.";
        return false;
    }

    /// <summary>
    /// A thrown exception and a null result are both turned into an empty collection, so later key
    /// lookups simply find nothing.
    /// </summary>
    private static NameValueCollection ReadUserStringsSafe(Func<NameValueCollection?> read)
    {
        try
        {
            return read() ?? new NameValueCollection();
        }
        catch (Exception)
        {
            return new NameValueCollection();
        }
    }

    private static bool TryParsePositiveDouble(string? text, out double value)
    {
        // Null text is passed on as an empty string, and the parsed value must also be finite and
        // strictly positive.
        return ParseUtils.TryParseDoubleInvariant(text ?? string.Empty, out value, NumberStyles.Float) && IsFinite(value) && value > 0.0;
    }

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    private static bool IsGeneratedObject(RhinoObject obj)
    {
        return obj.Attributes.GetUserString(GeneratedTagKey) == GeneratedTagValue;
    }

    /// <summary>
    /// One GetPoint accepts a click, a typed pair or Enter. Enter returns both defaults, and only
    /// when both exist. A click takes the first point and then prompts for the second. A string is
    /// parsed as a full pair. Anything else returns false with the prompt's Result.
    /// </summary>
    private static bool TryGetPointPair(
        string prompt,
        string label,
        string secondPointPrompt,
        Point3d? defaultFirst,
        Point3d? defaultSecond,
        out Point3d first,
        out Point3d second,
        out Result result)
    {
        first = Point3d.Unset;
        second = Point3d.Unset;

        using (var getPoint = new GetPoint())
        {
            getPoint.SetCommandPrompt(prompt);
            // Lets the user paste both points as one string in the format shown in the prompt.
            getPoint.AcceptString(true);
            if (defaultFirst.HasValue && defaultSecond.HasValue)
            {
                getPoint.AcceptNothing(true);
                getPoint.SetCommandPromptDefault(
                    VisibilityLineCoordinateParser.FormatPointPairForPrompt(defaultFirst.Value, defaultSecond.Value));
            }

            var getResult = getPoint.Get();
            result = getPoint.CommandResult();
            if (getResult == GetResult.Nothing &&
                defaultFirst.HasValue &&
                defaultSecond.HasValue)
            {
                first = defaultFirst.Value;
                second = defaultSecond.Value;
                result = Result.Success;
                return true;
            }

            if (getResult == GetResult.Point && result == Result.Success)
            {
                first = getPoint.Point();
                return TryPickPointPair(secondPointPrompt, out second, out result);
            }

            if (getResult != GetResult.String || result != Result.Success)
            {
                return false;
            }

            if (VisibilityLineCoordinateParser.TryParsePointPair(getPoint.StringResult(), out first, out second, out var error))
            {
                return true;
            }

            // A string that does not parse as a pair is reported and turned into Result.Failure.
            result = ReportFailure($"Invalid {label}: {error}");
            return false;
        }
    }

    private static bool TryPickPointPair(string secondPrompt, out Point3d second, out Result result)
    {
        // Any non-success result from the second pick, such as a cancel, makes the whole pair fail
        // and is passed back to Execute.
        result = RhinoGet.GetPoint(secondPrompt, false, out second);
        return result == Result.Success;
    }

    private static Result ReportFailure(string message)
    {
        // Each message is prefixed with the layer name so it can be told apart from other command
        // output.
        RhinoApp.WriteLine($"{LayerName}: {message}");
        return Result.Failure;
    }

    /// <summary>
    /// Holds one object's geometry and attributes until the whole set is built, so the document
    /// changes only after building has fully succeeded.
    /// </summary>
    private sealed class PendingObject
    {
        public PendingObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes;
        }

        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
    }
}
