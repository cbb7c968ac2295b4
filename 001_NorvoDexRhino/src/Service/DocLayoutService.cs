/*
 * Draws cargo summary tables onto the page layout named "Layout" and rescales the active layout's
 * detail views and frame group. MakeLayout gathers cargo block instances and totals the loaded
 * ones per loading port, per discharging port and per cargo reference. It orders those summaries
 * like the sublayers under Cargo::POL, Cargo::POD and Cargo::Ref, deletes the previous tables on
 * that page, and renders three tables through RenderTable. Every table object is placed in page
 * space, bound to the page's main viewport, named with a TABLE_ prefix and grouped by table key,
 * which is how a later run finds and deletes it. ScaleLayout reads the 1:X scale of the first
 * detail, asks for a new value, applies it to every detail and scales the DefaultLayout group by
 * the ratio of old to new.
 */
using NorvoDex.Core.Constants;
using NorvoDex.Core.Models.Cargo;
using NorvoDex.Core.Models.Journey;
using NorvoDex.Core.Utils;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using NorvoDex.Rhino.Utils.SelectionUtils;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using System.Globalization;

namespace NorvoDex.Rhino.Service;

public sealed class DocLayoutService : IDocLayoutService
{
    /// <summary>
    /// Inclusive bounds for the 1:X value accepted by the number box in ScaleLayout.
    /// </summary>
    private const int MinScale = 400;
    private const int MaxScale = 800;

    /// <summary>
    /// Page-space anchors, in page units, for the bottom-left corner of each table's body; headers
    /// are drawn above the body, so tables grow upward from these points.
    /// </summary>
    private static readonly Point3d AnchorTableBottom = new(3, 5, 0);
    private static readonly Point3d AnchorTableCargoReference = new(228.926, 85, 0);
    private static readonly Point3d AnchorTableTotals = new(228.926, 70, 0);

    /// <summary>
    /// Supplies cargo validity checks and cargo data for each block instance during summary
    /// building.
    /// </summary>
    private readonly ICargoService _cargoService;

    public DocLayoutService(ICargoService cargoService)
    {
        _cargoService = cargoService ?? throw new ArgumentNullException(nameof(cargoService));
    }

    public Result MakeLayout(RhinoDoc doc)
    {
        // Looks the page up by name, case-insensitively, so a page called "layout" or "LAYOUT"
        // also matches.
        var layoutPage = doc.Views
            .GetPageViews()?
            .FirstOrDefault(pageView => pageView is not null && pageView.PageName.Equals("Layout", StringComparison.OrdinalIgnoreCase));
        if (layoutPage is null)
        {
            Logger.Error("Layout page \"Layout\" not found!");
            return Result.Failure;
        }

        var viewport = layoutPage.MainViewport;

        // Collects block instances carrying all cargo keys; invalid and unloaded ones are filtered
        // out later in BuildPortSummaries.
        var cargos = BlockSelectionUtils.FindBlockMatchAllKeys(doc, BlockSelectionUtils.CargoKeys);
        BuildPortSummaries(doc, cargos, out var loadingPorts, out var dischargingPorts, out var cargoReferences);

        // Deletion runs before the empty check, so tables from an earlier run are removed even
        // when no cargo is loaded now.
        CleanupExistingOnPage(doc, viewport.Id);

        // Every loaded cargo adds an entry to all three summary lists, so an empty loading list
        // means the other two are empty as well.
        if (loadingPorts.Count == 0)
        {
            Logger.Warn($"No cargos found!");
            return Result.Success;
        }
        // The two port columns share one grid, so it needs as many rows as the longer list; with 3
        // loading and 5 discharging ports, rows is 5 and column 0 is blank in rows 3 and 4.
        var rows = Math.Max(loadingPorts.Count, dischargingPorts.Count);

        var loadingAndDischargingTableRequest = new TableRequest
        {
            Key = "PORT_SUMMARY",
            AnchorTablePoint = AnchorTableBottom,
            Cols = 2,
            Rows = rows,
            HeaderTitles = ["Loading Port en route", "Discharging Port en route"],
            GetCellText = (col, row) =>
            {
                PortSummary? summary = null;
                if (col == 0)
                {
                    // Rows past the end of the shorter list give an empty string, which FillBody
                    // skips, leaving that cell without text or hatch.
                    if (row < loadingPorts.Count)
                        summary = loadingPorts[row];
                }
                else
                {
                    if (row < dischargingPorts.Count)
                        summary = dischargingPorts[row];
                }

                // The newline splits each cell into two text lines inside the middle-centred text
                // entity.
                return summary is null
                    ? string.Empty
                    : $"{summary.Port.Name}, {summary.CargoNum} Units, Weight {Math.Round(summary.TotalWeight, 2)} t, \nCbm {Math.Round(summary.TotalVolume, 2)} m³, Sqm {Math.Round(summary.TotalArea, 2)} m², HV Unit {Math.Round(summary.MostHeavyWeight, 2)} t";
            }
        };

        var cargoReferencesTableRequest = new TableRequest
        {
            Key = "CARGO_REF",
            AnchorTablePoint = AnchorTableCargoReference,
            Cols = 1,
            Rows = cargoReferences.Count,
            HeaderTitles = new[] { "Cargo Reference" },
            CellW = 65,
            GetCellText = (_, row) =>
            {
                // Guards against rows beyond the list, although Rows is set to the list's count.
                if (row >= cargoReferences.Count) return string.Empty;
                var ps = cargoReferences[row];
                return $"{ps.Port.Name}, {ps.CargoNum} Units, Weight {Math.Round(ps.TotalWeight, 2)} t,\n" +
                       $"Cbm {Math.Round(ps.TotalVolume, 2)} m³, Sqr {Math.Round(ps.TotalArea, 2)} m2, " +
                       $"HV Unit {Math.Round(ps.MostHeavyWeight, 2)} t";
            }
        };

        // Totals come only from the loading-port summaries, because each loaded cargo is counted
        // in exactly one of them and summing both port lists would count it twice.
        var (totalCargos, totalWeight, totalCbm, totalArea) = ComputeTotals(loadingPorts);
        // Max is safe here because the earlier return leaves at least one loaded cargo, and so at
        // least one reference summary.
        var mostHeavyUnit = cargoReferences.Max(summary => summary.MostHeavyWeight);
        var allCargoTableRequest = new TableRequest
        {
            Key = "CARGO_TOTAL",
            AnchorTablePoint = AnchorTableTotals,
            Cols = 1,
            Rows = 1,
            HeaderTitles = ["Total Cargo"],
            CellW = 65,
            GetCellText = (_, _) =>
                $"{totalCargos} Units, {Math.Round(totalWeight, 2)} t, Cbm {Math.Round(totalCbm, 2)} m3,\n" +
                $"Sqr {Math.Round(totalArea, 2)} m², HV Unit {Math.Round(mostHeavyUnit, 2)}",
        };

        // The three tables use different anchors and group keys, so their order here does not
        // affect the result.
        RenderTable(doc, viewport, loadingAndDischargingTableRequest);
        RenderTable(doc, viewport, cargoReferencesTableRequest);
        RenderTable(doc, viewport, allCargoTableRequest);

        Logger.Info($"Rendered 3 tables on \"{layoutPage.PageName}\". Body rows: {rows}.");
        return Result.Success;
    }

    /// <summary>
    /// Rescales the active layout: details take the new 1:X scale and the DefaultLayout frames are
    /// resized so they keep fitting the details' new content.
    /// </summary>
    public Result ScaleLayout(RhinoDoc doc)
    {
        if (doc.Views.ActiveView is not RhinoPageView pageView)
        {
            Logger.Info("Please run this command from a layout page (not model space).");
            return Result.Cancel;
        }

        // Cancel rather than Failure is returned when the page has nothing to scale or the user
        // backs out.
        var detailViews = pageView.GetDetailViews()?.ToList();
        if (detailViews is null || detailViews.Count == 0)
        {
            Logger.Error($"No detail views found on layout '{pageView.PageName}'.");
            return Result.Cancel;
        }

        // Only the first detail's scale is read; it serves as the old scale for every detail and
        // for the frame ratio.
        var oldScale = GetCurrentOneToXScale(detailViews[0]);
        if (oldScale is null or <= 0)
        {
            Logger.Error($"Current scale value is invalid: {oldScale}");
            return Result.Cancel;
        }

        // The current scale seeds the dialog, and the dialog clamps input to MinScale..MaxScale.
        var scaleValue = oldScale.Value;
        if (!Dialogs.ShowNumberBox(
                title: "Model Scale Value",
                message: $"Enter scale value for detail content (in range: {MinScale} -> {MaxScale})",
                rdNumber: ref scaleValue,
                minimum: MinScale,
                maximum: MaxScale))
        {
            return Result.Cancel;
        }

        // Example: moving from 1:650 to 1:500 gives 650 / 500 = 1.3, so the frames grow by 30%
        // because the same model extent now covers more paper.
        var scaleFactor = oldScale.Value / scaleValue;
        Logger.Info($"Scale content frame: {scaleFactor:F2}, model scale to 1:{scaleValue:F2}");
        // Details are changed before the frames, using the absolute new value rather than the
        // ratio.
        ScaleDetailViews(detailViews, scaleValue);
        ScaleFrames(doc, scaleFactor);
        return Result.Success;
    }

    /// <summary>
    /// Draws one table: the header always, the body grid only when there are rows, and cell fill
    /// and text only when a text callback exists; all pieces share the group named by request.Key.
    /// </summary>
    private void RenderTable(RhinoDoc doc, RhinoViewport viewport, TableRequest request)
    {
        var groupIndex = GroupUtils.GetOrCreateGroupIndex(doc, request.Key);

        DrawHeaderAboveBody(doc, viewport, request, request.Key, groupIndex);

        // Zero or negative rows leave a header with no grid below it.
        if (request.Rows <= 0) return;

        DrawBodyGrid(doc, viewport, request, request.Key, groupIndex);

        if (request.GetCellText is not null)
        {
            FillBody(doc, viewport, request, request.Key, inset: 0.05, groupIndex: groupIndex);
        }
    }

    private void DrawHeaderAboveBody(
        RhinoDoc doc,
        RhinoViewport viewport,
        TableRequest request,
        string key,
        int groupIndex)
    {
        // Header text height is half the smaller cell side by default: min(60, 6) × 0.5 = 3 page
        // units.
        var headerTextH = Math.Min(request.CellW, request.CellH) * request.TextScale;
        var origin = new Point3d(
            request.AnchorTablePoint.X,
            request.AnchorTablePoint.Y + request.Rows * request.CellH,
            0);
        // The header sits just above the body top; with anchor Y 5, 4 rows of height 6 and HeaderH
        // 6, the body top is 29 and the header text centre is 29 + 3 − 0.5 = 31.5.
        var yMid = origin.Y + request.HeaderH * 0.5 - 0.5;

        for (var col = 0; col < request.Cols; col++)
        {
            var title = col < request.HeaderTitles.Length ? request.HeaderTitles[col] : string.Empty;
            // Columns without a title, including those beyond the HeaderTitles array, get no
            // header text.
            if (string.IsNullOrWhiteSpace(title)) continue;

            // Both header and body text use MiddleCenter justification, so x is placed at the
            // column's centre.
            var x = origin.X + (col + 0.5) * request.CellW;
            var pt = new Point3d(x, yMid, 0);

            AddPageText(
                doc,
                viewport,
                title,
                pt,
                headerTextH,
                $"{TableSettings.TextPrefix}{key}_HDR_C{col + 1}",
                textJustification: TextJustification.MiddleCenter,
                groupIndex: groupIndex);
        }
    }

    private void DrawBodyGrid(
        RhinoDoc doc,
        RhinoViewport viewport,
        TableRequest request,
        string key,
        int groupIndex = -1)
    {
        // Draws the outer border and the inner dividers only; the header row is left without grid
        // lines.
        double w = request.Cols * request.CellW;
        double h = request.Rows * request.CellH;
        var origin = request.AnchorTablePoint;

        var p1 = new Point3d(origin.X + w, origin.Y, 0);
        var p2 = new Point3d(origin.X, origin.Y + h, 0);
        var p3 = new Point3d(origin.X + w, origin.Y + h, 0);

        Line("BORDER_B", origin, p1);
        Line("BORDER_R", p1, p3);
        Line("BORDER_T", p3, p2);
        Line("BORDER_L", p2, origin);

        // Interior vertical dividers run from 1 to Cols − 1, so a single-column table has only its
        // border.
        for (var c = 1; c < request.Cols; c++)
        {
            var x = origin.X + c * request.CellW;
            Line($"V{c}", new Point3d(x, origin.Y, 0), new Point3d(x, p2.Y, 0));
        }

        // Interior horizontal dividers follow the same rule, from 1 to Rows − 1.
        for (var r = 1; r < request.Rows; r++)
        {
            var y = origin.Y + r * request.CellH;
            Line($"H{r}", new Point3d(origin.X, y, 0), new Point3d(p1.X, y, 0));
        }

        void Line(string name, Point3d from, Point3d to)
        {
            // Names start with "TABLE_", the GridPrefix, so CleanupExistingOnPage deletes these
            // lines on the next run.
            var attrs = new ObjectAttributes
            {
                Space = ActiveSpace.PageSpace,
                ViewportId = viewport.Id,
                Name = $"TABLE_{key}_{name}"
            };
            
            // A negative group index means no grouping; the line is still added.
            if (groupIndex >= 0)
                attrs.AddToGroup(groupIndex);

            doc.Objects.AddLine(from, to, attrs);
        }
    }

    private void FillBody(
        RhinoDoc doc,
        RhinoViewport viewport,
        TableRequest request,
        string key,
        double inset = 0.05,
        int groupIndex = -1)
    {
        // Body text uses the same height formula as the header, so both are 3 units with default
        // cell sizes.
        var textH = Math.Min(request.CellW, request.CellH) * request.TextScale;
        // Rows are filled top-down from the body's top edge, so row 0 is the highest row on the
        // page.
        var top = request.AnchorTablePoint.Y + request.Rows * request.CellH;

        var solidHatchIndex =
            HatchesUtils.GetOrCreateSolidHatchIndex(doc, HatchPatternFillType.Solid);

        for (var c = 0; c < request.Cols; c++)
        {
            for (var r = 0; r < request.Rows; r++)
            {
                // Blank cells get neither a hatch nor text.
                var txt = request.GetCellText?.Invoke(c, r) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(txt)) continue;

                // The hatch rectangle is shrunk by inset on each side; with top 29, CellH 6 and
                // inset 0.05, row 0 spans y 23.05 to 28.95 and the hatch is 59.9 × 5.9.
                var left = request.AnchorTablePoint.X + c * request.CellW + inset;
                var bottom = top - (r + 1) * request.CellH + inset;
                var width = Math.Max(0, request.CellW - 2 * inset);
                var height = Math.Max(0, request.CellH - 2 * inset);

                // The totals table gets text only, without a colored cell background.
                if (width > 0 && height > 0 && !key.Equals("CARGO_TOTAL"))
                {
                    var rect = new Rectangle3d(
                        Plane.WorldXY,
                        new Point3d(left, bottom, 0),
                        new Point3d(left + width, bottom + height, 0));
                    
                    // The rectangle is turned into a closed polyline curve because Hatch.Create
                    // takes boundary curves.
                    var srcPl = rect.ToPolyline();
                    var srcCrv = srcPl.ToPolylineCurve();

                    var hatches = Hatch.Create(
                        [srcCrv],
                        solidHatchIndex,
                        0.0,   // pattern rotation (only applies to patterned hatches; harmless for solid)
                        1.0,   // pattern scale   (only applies to patterned hatches; harmless for solid)
                        doc.ModelAbsoluteTolerance);

                    if (hatches is not null && hatches.Length > 0)
                    {
                        var attributes = new ObjectAttributes
                        {
                            Space = ActiveSpace.PageSpace,
                            ViewportId = viewport.Id,
                            Name = $"{TableSettings.GridPrefix}{key}_FILL_r{r + 1}_c{c + 1}",
                            ColorSource = ObjectColorSource.ColorFromLayer,
                            PlotColorSource = ObjectPlotColorSource.PlotColorFromLayer
                        };

                        if (groupIndex >= 0)
                            attributes.AddToGroup(groupIndex);

                        // The hatch takes its color from the layer matching the cell's port or
                        // reference; if no layer is found it stays on the current layer.
                        var layerIndex = GetCellLayer(doc, txt, key, c);
                        if (layerIndex >= 0)
                            attributes.LayerIndex = layerIndex;
                        
                        var id = doc.Objects.AddHatch(hatches[0], attributes);
                        if (id != Guid.Empty)
                        {
                            var obj = doc.Objects.FindId(id);
                            if (obj is not null)
                            {
                                // The display order is changed after the hatch is added, on a
                                // duplicate of its attributes, so the hatch draws behind the cell
                                // text.
                                var attributes2 = obj.Attributes.Duplicate();
                                attributes2.DisplayOrder = -1;
                                doc.Objects.ModifyAttributes(obj, attributes2, quiet: true);
                            }
                        }
                    }
                }

                // Text is centred horizontally in the column, and vertically at the row centre
                // raised by PadY; row 0 with top 29 gives y = 29 − 3 + 2 = 28.
                var x = request.AnchorTablePoint.X + (c + 0.5) * request.CellW;
                var yMid = top - (r + 0.5) * request.CellH + request.PadY;

                AddPageText(
                    doc,
                    viewport,
                    txt,
                    new Point3d(x, yMid, 0),
                    textH,
                    $"{TableSettings.TextPrefix}{key}_BODY_R{r + 1}C{c + 1}",
                    textJustification: TextJustification.MiddleCenter,
                    groupIndex: groupIndex);
            }
        }
    }
    
    /// <summary>
    /// Maps a cell back to its color layer by the text before the first comma, which is the port
    /// name or reference code at the start of every cell format.
    /// </summary>
    private int GetCellLayer(RhinoDoc doc, string cellText, string tableKey, int column = 0)
    {
        var layerName = string.Empty;
        switch (tableKey)
        {
            case "PORT_SUMMARY":
                // Example: "Rotterdam, 4 Units, ..." in column 0 gives "Cargo::POL::Rotterdam",
                // and in column 1 "Cargo::POD::Rotterdam".
                var firstParam = cellText.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                layerName = string.Format(
                    TableSettings.LayerNamePattern,
                    column == 0 ? "POL" : "POD", 
                    firstParam);
                break;
            case "CARGO_REF":
                var refCode = cellText.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                layerName = string.Format(
                    TableSettings.LayerNamePattern,
                    "Ref", refCode);
                break;
        }
        // Other table keys leave layerName empty, and the index returned for that lookup is passed
        // back as it is.
        LayerUtils.FindLayerByFullPath(doc, layerName, out var index);
        
        return index;
    }

    private void AddPageText(
        RhinoDoc doc,
        RhinoViewport viewport,
        string text,
        Point3d origin,
        double height,
        string name,
        TextJustification textJustification,
        int groupIndex = -1)
    {
        // Text lies on a world-XY plane through the origin, so MiddleCenter justification centres
        // it on that point.
        var entity = new TextEntity
        {
            Plane = new Plane(origin, Vector3d.XAxis, Vector3d.YAxis),
            PlainText = text,
            TextHeight = height,
            Justification = textJustification,
            DimensionStyleId = doc.DimStyles.Current.Id
        };
        
        var attributes = new ObjectAttributes
        {
            Space = ActiveSpace.PageSpace,
            ViewportId = viewport.Id,
            Name = name
        };
        
        if (groupIndex >= 0)
            attributes.AddToGroup(groupIndex);

        // A failed add is logged and the table carries on without that text.
        if (doc.Objects.AddText(entity, attributes) == Guid.Empty)
        {
            Logger.Error($"Failed to add text: {name}");
        }
    }

    /// <summary>
    /// Deletes page-space objects on the given viewport whose names start with the table prefixes,
    /// matched case-insensitively.
    /// </summary>
    private void CleanupExistingOnPage(RhinoDoc doc, Guid viewportId)
    {
        var toDelete = new List<Guid>();
        // Ids are collected first and deleted afterwards, so the object table is not changed while
        // it is being enumerated.
        foreach (var obj in doc.Objects)
        {
            if (obj.Attributes.Space != ActiveSpace.PageSpace) continue;
            if (obj.Attributes.ViewportId != viewportId) continue;

            var name = obj.Attributes.Name ?? string.Empty;
            // TextPrefix starts with GridPrefix, so the first test already matches table text;
            // both are kept explicit.
            if (name.StartsWith($"{TableSettings.GridPrefix}", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith($"{TableSettings.TextPrefix}", StringComparison.OrdinalIgnoreCase))
                toDelete.Add(obj.Id);
        }

        if (toDelete.Count > 0)
            doc.Objects.Delete(toDelete, true);
    }
    
    /// <summary>
    /// Aggregates loaded, valid cargo into three case-insensitive maps keyed by loading port,
    /// destination port and reference, then orders each list by its layer sequence.
    /// </summary>
    private void BuildPortSummaries(
        RhinoDoc doc,
        IReadOnlyList<InstanceObject> cargos,
        out List<PortSummary> loadingPorts,
        out List<PortSummary> dischargingPorts,
        out List<PortSummary> cargoReferences)
    {
        // With ignore-case keys, "Rotterdam" and "ROTTERDAM" merge into one summary named with
        // whichever spelling came first.
        var portSummaries = new Dictionary<string, PortSummary>(StringComparer.OrdinalIgnoreCase);
        var destinationSummaries = new Dictionary<string, PortSummary>(StringComparer.OrdinalIgnoreCase);
        var cargoReferenceSummaries = new Dictionary<string, PortSummary>(StringComparer.OrdinalIgnoreCase);
        var unloadCount = 0;
        var loadCount = 0;
        foreach (var cargoInstance in cargos)
        {
            if (!_cargoService.IsValidCargo(doc, cargoInstance)) continue;
            var cargo = _cargoService.GetCargo(doc, cargoInstance);

            // Unloaded cargo is counted for the log message only and appears in no table.
            if (!cargo.Loaded)
            {
                unloadCount++;
                continue;
            }
            loadCount++;

            // Summarize loading port that cargo loaded
            var loadingPort = cargo.PortOfLoading?.Name ?? string.Empty;
            if (!portSummaries.TryGetValue(loadingPort, out var loadingPortSummary))
                portSummaries[loadingPort] = loadingPortSummary = new PortSummary(loadingPort);
            loadingPortSummary.AddCargoNum();
            loadingPortSummary.AddWeight(cargo.Weight);
            loadingPortSummary.AddVolume(cargo.Volume);
            loadingPortSummary.AddArea(cargo.Area);
            
            // Summarize destination port that cargo will be discharged at
            var destinationPort = cargo.PortOfDestination?.Name ?? string.Empty;
            if (!destinationSummaries.TryGetValue(destinationPort, out var destPortSummary))
                destinationSummaries[destinationPort] = destPortSummary = new PortSummary(destinationPort);
            destPortSummary.AddCargoNum();
            destPortSummary.AddWeight(cargo.Weight);
            destPortSummary.AddVolume(cargo.Volume);
            destPortSummary.AddArea(cargo.Area);
            
            // Summarize with cargo reference
            var refCode = cargo.Reference;
            if (!cargoReferenceSummaries.TryGetValue(refCode, out var refSummary))
                cargoReferenceSummaries[refCode] = refSummary = new PortSummary(refCode);
            refSummary.AddCargoNum();
            refSummary.AddWeight(cargo.Weight);
            refSummary.AddVolume(cargo.Volume);
            refSummary.AddArea(cargo.Area);
        }
        // Summaries are placed in the order their layers appear in the layer panel.
        GetSubLayersInUiOrder(doc, out var polLayers, out var podLayers, out var cargoRefLayers);
        loadingPorts = OrderByLayerSequence(
            portSummaries.Values.ToList(),
            polLayers,
            summary => summary.Port.Name);
        
        dischargingPorts = OrderByLayerSequence(
            destinationSummaries.Values.ToList(),
            podLayers,
            summary => summary.Port.Name);
        
        cargoReferences = OrderByLayerSequence(
            cargoReferenceSummaries.Values.ToList(),
            cargoRefLayers,
            summary => summary.Port.Name);
        
        Logger.Info($"Number of unload cargo is {unloadCount}. Loaded cargo is {loadCount}");
    }
    
    /// <summary>
    /// Returns the names of direct, non-deleted child layers of Cargo::POL, Cargo::POD and
    /// Cargo::Ref, in layer-panel order.
    /// </summary>
    private void GetSubLayersInUiOrder(
        RhinoDoc doc,
        out List<string> polResult,
        out List<string> podResult,
        out List<string> cargoReferenceResult)
    {
        // Find parent layers
        LayerUtils.FindLayerByFullPath(doc, "Cargo::POL", out var polParentIndex);
        LayerUtils.FindLayerByFullPath(doc, "Cargo::POD", out var podParentIndex);
        LayerUtils.FindLayerByFullPath(doc, "Cargo::Ref", out var crParentIndex);

        var polLayers = new List<Layer>();
        var podLayers = new List<Layer>();
        var crLayers = new List<Layer>();

        foreach (var layer in doc.Layers)
        {
            // Only direct children match, because the test compares ParentLayerId with the
            // parent's id; grandchildren are not included.
            if (layer.ParentLayerId == doc.Layers[polParentIndex].Id && !layer.IsDeleted)
                polLayers.Add(layer);

            if (layer.ParentLayerId == doc.Layers[podParentIndex].Id && !layer.IsDeleted)
                podLayers.Add(layer);
            
            if (layer.ParentLayerId == doc.Layers[crParentIndex].Id && !layer.IsDeleted)
                crLayers.Add(layer);
        }

        // Sort by SortIndex when >= 0 else fallback to layer.Index
        polLayers.Sort((left, right) => GetEffectiveSortIndex(left).CompareTo(GetEffectiveSortIndex(right)));
        podLayers.Sort((left, right) => GetEffectiveSortIndex(left).CompareTo(GetEffectiveSortIndex(right)));
        crLayers.Sort((left, right) => GetEffectiveSortIndex(left).CompareTo(GetEffectiveSortIndex(right)));

        polResult = polLayers.Select(layer => layer.Name).ToList();
        podResult = podLayers.Select(layer => layer.Name).ToList();
        cargoReferenceResult = crLayers.Select(layer => layer.Name).ToList();

        // SortIndex is negative for layers without a panel position, so the layer table index
        // stands in for it.
        int GetEffectiveSortIndex(Layer layer) =>
            layer.SortIndex < 0 ? layer.Index : layer.SortIndex;
    }

    /// <summary>
    /// Sorts items by their name's position in sequence; names not in it go last, and OrderBy is
    /// stable, so those keep their input order.
    /// </summary>
    private static List<T> OrderByLayerSequence<T>(
        List<T> items,
        List<string> sequence,
        Func<T, string> nameSelector)
    {
        // This map uses the default, case-sensitive comparer, so a summary name must match its
        // layer name exactly to be ordered; a repeated name takes its last position.
        var indexMap = new Dictionary<string, int>();
        for (var i = 0; i < sequence.Count; i++)
            indexMap[sequence[i]] = i;

        return items
            .OrderBy(item => indexMap.TryGetValue(nameSelector(item), out var index) ? index : int.MaxValue)
            .ToList();
    }

    /// <summary>
    /// Sums count, weight, volume and area over the given summaries; an empty list gives all zeros.
    /// </summary>
    private static (int cargos, double weight, double cbm, double area) ComputeTotals(
        List<PortSummary> loadingPortSummary) =>
        (
            loadingPortSummary.Sum(summary => summary.CargoNum),
            loadingPortSummary.Sum(summary => summary.TotalWeight),
            loadingPortSummary.Sum(summary => summary.TotalVolume),
            loadingPortSummary.Sum(summary => summary.TotalArea)
        );

    /// <summary>
    /// Reads the detail's scale as the X of a 1:X string, returning null when it cannot be read or
    /// parsed.
    /// </summary>
    private static double? GetCurrentOneToXScale(DetailViewObject? detailView)
    {
        if (detailView is null)
            return null;

        // Get formatted scale like "1 : 650"
        detailView.GetFormattedScale(DetailViewObject.ScaleFormat.Scale_1_X, out var scaleString);

        if (string.IsNullOrWhiteSpace(scaleString))
            return null;

        // Example: "1 : 650" splits into "1 " and " 650", and the trimmed second part parses to
        // 650.
        var parts = scaleString.Split(':');
        if (parts.Length < 2)
            return null;
        
        return ParseUtils.TryParseDoubleInvariant(parts[1].Trim(), out var raw, NumberStyles.Float) 
            ? raw 
            : null;
    }

    /// <summary>
    /// Scales every object in the DefaultLayout group uniformly about the centre of their combined
    /// bounding box, so the frame set keeps its centre.
    /// </summary>
    private void ScaleFrames(RhinoDoc doc, double scaleFactor)
    {
        // A factor within 1e-9 of one means the scale is unchanged, so the objects are not
        // touched.
        if (Math.Abs(scaleFactor - 1) < 1e-9)
            return; // no need to transform

        var group = doc.Groups.FindName("DefaultLayout");
        if (group is null)
        {
            Logger.Error("Group 'DefaultLayout' not found!");
            return;
        }

        var groupObjects = doc.Objects.FindByGroup(group.Index);
        if (groupObjects is null || groupObjects.Length == 0)
        {
            Logger.Error($"Group '{group.Name}' is empty!");
            return;
        }

        // Objects with invalid boxes are left out of the union; if none is valid, nothing is
        // scaled.
        var groupBox = BoundingBox.Empty;
        foreach (var groupObject in groupObjects)
        {
            var bbox = groupObject.GetWorldBoundingBox();
            if (bbox.IsValid)
                groupBox.Union(bbox);
        }

        if (!groupBox.IsValid)
            return;

        // Example: a factor of 1.3 moves each point 30% further from the box centre.
        var xform = Transform.Scale(groupBox.Center, scaleFactor);

        foreach (var groupObject in groupObjects)
        {
            // The third argument deletes the originals, so the group ends up holding the scaled
            // objects.
            doc.Objects.Transform(groupObject, xform, true);
        }
    }

    /// <summary>
    /// Sets each detail so one millimetre of page shows scaleValue millimetres of model, giving
    /// 1:scaleValue.
    /// </summary>
    private static void ScaleDetailViews(List<DetailViewObject> details, double scaleValue)
    {
        foreach (var detailView in details)
        {
            if (detailView is null) continue;

            var detailGeometry = detailView.DetailGeometry;
            if (detailGeometry is null) continue;
            
            // Changes are committed only when SetScale reports success.
            var changed = detailGeometry.SetScale(
                scaleValue,
                UnitSystem.Millimeters,
                1.0,
                UnitSystem.Millimeters);

            if (changed) detailView.CommitChanges();
        }
    }

    /// <summary>
    /// Shared sizes, name prefixes and layer pattern for the tables; sizes are in page units.
    /// </summary>
    private static class TableSettings
    {
        public const double DefaultCellW = 60;
        public const double DefaultCellH = 6;
        public const double DefaultTextScale = 0.5; // half of min(cell dims)
        public const double DefaultPadX = 1; // 1 mm
        public const double DefaultPadY = 2; // 2 mm
        
        /// <summary>
        /// Every grid line and hatch name starts with GridPrefix and every text name with
        /// TextPrefix; cleanup depends on these prefixes.
        /// </summary>
        public const string GridPrefix    = "TABLE_";
        public const string TextPrefix    = "TABLE_TXT_";
        
        public const string CargoSummaryTableKey       = "PORT_SUMMARY";
        public const string CargoReferenceTableKey     = "CARGO_REF";
        public const string TotalCargoTableKey         = "CARGO_TOTAL";
        
        /// <summary>
        /// Takes a group ("POL", "POD" or "Ref") and a port name or reference code to give a full
        /// layer path.
        /// </summary>
        public const string LayerNamePattern = "Cargo::{0}::{1}";
        public const string DefaultCellFormat = "{0}, {1} Units, Weight {2} t, \nCbm {3} m³, Sqm {4} m², HV Unit {5} t";
    }

    /// <summary>
    /// Describes one table; Rows and Cols count body cells only, and the header row is drawn above
    /// them.
    /// </summary>
    private sealed class TableRequest
    {
        public string Key { get; init; } = string.Empty;
        /// <summary>
        /// Bottom-left corner of the body in page space; it is left unset unless the caller sets
        /// it.
        /// </summary>
        public Point3d AnchorTablePoint { get; init; } = Point3d.Unset;
        public int Cols { get; init; }
        public int Rows { get; init; }
        
        public double CellW { get; init; } = TableSettings.DefaultCellW;
        public double CellH { get; init; } = TableSettings.DefaultCellH;
        /// <summary>
        /// The header row defaults to the body cell height.
        /// </summary>
        public double HeaderH { get; init; } = TableSettings.DefaultCellH;
        public double TextScale { get; init; } = TableSettings.DefaultTextScale;
        public double PadX { get; init; } = TableSettings.DefaultPadX;
        public double PadY { get; init; } = TableSettings.DefaultPadY;
        
        public string[] HeaderTitles { get; init; } = [];
        public Func<int, int, string>? GetCellText { get; init; }
    }
}
