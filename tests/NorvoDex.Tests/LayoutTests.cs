/*
 * Drives the layout commands and the PDF print workflow through Rhino's command line on documents
 * built by LayoutDocument, then checks the page-space tables, detail scales, per-detail layer
 * visibility and the written PDF. LayoutDocument sets the ship strings, creates the cargo layer
 * paths, adds two cargo blocks, a "Layout" page with a Top detail at 1:650, and the report page.
 * SaveAndOpen round-trips the document through a .3dm and looks the Layout page up again, so
 * results are checked as read back from file. Run replaces RhinoApp.CommandLineIn before each
 * command, so a command's prompt answers must be passed in that same call.
 */
using Microsoft.Extensions.DependencyInjection;
using NorvoDex.Core.Dto.LayoutPrintDto;
using NorvoDex.Plugin.Commands.Layout;
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Plugin.UI.ViewModels;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using PdfSharp.Pdf.IO;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace NorvoDex.Tests;

/// <summary>
/// The layout commands on the sample ship with two 1025 t cargo boxes (Rotterdam to Houston, ref A;
/// Rotterdam to Antwerp, ref B), a "Layout" page (420 x 297) with detail views and a "Report" page
/// holding the GM report blocks.
/// </summary>
[Collection("Plugin")]
public class LayoutTests
{
    /// <summary>
    /// Shared collection fixture; several tests use its container and SaveAndOpen.
    /// </summary>
    private readonly PluginFixture _fixture;

    public LayoutTests(PluginFixture fixture) => _fixture = fixture;

    [Fact]
    public void MakeLayout_ReplacesTheTablesOnTheLayoutPageGroupedInPageSpace()
    {
        var (doc, layout) = LayoutDocument();

        // Run twice so the second run has to replace the first run's tables; a duplicate set would
        // double every count checked below.
        Assert.Equal(Result.Success, Run(new MakeLayout(), doc));
        Assert.Equal(Result.Success, Run(new MakeLayout(), doc));
        // The tables keep their groups through a save.
        (doc, layout) = SaveAndOpen(doc);

        // Tables are found by their "TABLE_" name prefix after reopening, so they are counted as
        // stored in the file.
        var tables = doc.Objects.Where(o => o.Attributes.Name.StartsWith("TABLE_")).ToList();
        // Each table object must sit on the Layout page's own viewport and in page space, not in
        // model space.
        Assert.All(tables, o => Assert.Equal(layout.MainViewport.Id, o.Attributes.ViewportId));
        Assert.All(tables, o => Assert.Equal(ActiveSpace.PageSpace, o.Attributes.Space));
        // Port summary, 2 x 2: 2 headers, 6 grid lines, 3 filled cells with text (no loading port
        // in row 2); references, 1 x 2: 1 header, 5 lines, 2 cells; total: 1 header, 4 lines, 1 text.
        foreach (var (key, count) in new[] { ("PORT_SUMMARY", 14), ("CARGO_REF", 10), ("CARGO_TOTAL", 6) })
        {
            // Each table is counted twice, by name and through its group found by the same key, so
            // a missing group or an ungrouped object fails here.
            Assert.Equal(count, tables.Count(o => o.Attributes.Name.Contains(key)));
            Assert.Equal(count, doc.Objects.FindByGroup(doc.Groups.FindName(key)!.Index).Length);
        }

        // Both cargos load in Rotterdam, so its row sums 2 × 1025 = 2050 t; Houston has only cargo
        // A.
        Assert.StartsWith("Rotterdam, 2 Units, Weight 2050 t", Text(doc, "TABLE_TXT_PORT_SUMMARY_BODY_R1C1"));
        Assert.StartsWith("Houston, 1 Units, Weight 1025 t", Text(doc, "TABLE_TXT_PORT_SUMMARY_BODY_R1C2"));
        // Each box is 10 × 10 × 4 = 400 m3, so the two give 800.
        Assert.StartsWith("2 Units, 2050 t, Cbm 800 m3,", Text(doc, "TABLE_TXT_CARGO_TOTAL_BODY_R1C1"));
        // The fill of row 1, column 1 is placed on the loading port's layer path.
        var fill = tables.Single(o => o.Attributes.Name == "TABLE_PORT_SUMMARY_FILL_r1_c1");
        Assert.Equal("Cargo::POL::Rotterdam", doc.Layers[fill.Attributes.LayerIndex].FullPath);
        // Header and body text are centred on their column: the middle of the cell's fill.
        var middle = tables.Single(o => o.Attributes.Name == "TABLE_PORT_SUMMARY_FILL_r1_c2").Geometry.GetBoundingBox(true).Center.X;
        foreach (var name in new[] { "TABLE_TXT_PORT_SUMMARY_BODY_R1C2", "TABLE_TXT_PORT_SUMMARY_HDR_C2" })
            Assert.Equal(middle, ((TextEntity)tables.Single(o => o.Attributes.Name == name).Geometry).Plane.Origin.X, 6);
    }

    [Fact]
    public void MakeLayout_WithoutLayoutPage_Fails()
    {
        // The only page is named "Sheet", so there is no "Layout" page for MakeLayout to find.
        var doc = _fixture.NewDocument();
        doc.Views.AddPageView("Sheet", 420, 297);

        // Without the "Layout" page the command fails.
        Assert.Equal(Result.Failure, Run(new MakeLayout(), doc));
    }

    [Fact]
    public void ScaleLayout_SetsTheDetailScaleAndScalesTheDefaultLayoutFrame()
    {
        // The frame is added before the save so that its group and page-space attributes must
        // survive the file.
        var (doc, layout) = LayoutDocument();
        var frame = AddFrame(doc, layout);
        (doc, layout) = SaveAndOpen(doc);

        // "500" answers the scale prompt.
        Assert.Equal(Result.Success, Run(new ScaleLayout(), doc, "500"));

        Assert.All(layout.GetDetailViews(), d => Assert.Equal("1 : 500", Scale(d)));
        // 1:650 to 1:500: the frame grows 1.3 times about its centre (60, 35).
        var box = doc.Objects.FindId(frame)!.Geometry.GetBoundingBox(true);
        // Min X = 60 − 130 / 2 = −5; width 100 × 1.3 = 130; height 50 × 1.3 = 65, each to six
        // decimals.
        Assert.Equal(-5, box.Min.X, 6);
        Assert.Equal(130, box.Max.X - box.Min.X, 6);
        Assert.Equal(65, box.Max.Y - box.Min.Y, 6);
    }

    [Fact]
    public void ScaleLayout_ScaleOutOfRange_IsRefusedAndNothingChanges()
    {
        var (doc, layout) = LayoutDocument();
        var frame = AddFrame(doc, layout);

        // "900" is given first and "cancel" second; with those answers the command has to return
        // Cancel.
        Assert.Equal(Result.Cancel, Run(new ScaleLayout(), doc, "900", "cancel"));

        // Every detail keeps 1:650.
        Assert.All(layout.GetDetailViews(), d => Assert.Equal("1 : 650", Scale(d)));
        // Max X is still 110, so 110 − 10 gives the unscaled width of 100.
        Assert.Equal(100, doc.Objects.FindId(frame)!.Geometry.GetBoundingBox(true).Max.X - 10, 6);
    }

    [Fact]
    public void PrintLayouts_TheDialogsJob_WritesOnePdfWithTheChosenPagesInTheirOrder()
    {
        var (doc, _) = LayoutDocument();
        // A third page, so there is one to leave out of the job.
        doc.Views.AddPageView("Spare", 297, 210);
        // The rows the dialog is built from come from the print service's list of the document's
        // pages.
        var layouts = _fixture.Services.GetRequiredService<ILayoutPrintService>().GetLayouts(doc);
        // The dialog (which can't open under Mono) with Spare cleared and Report dragged first.
        var dialog = new PrintLayoutsViewModel(layouts);
        // Spare is cleared, Report is moved in front of the first row, and Layout is given its own
        // page size.
        dialog.Layouts.Single(row => row.Name == "Spare").IsSelected = false;
        dialog.MoveLayout(dialog.Layouts.Single(row => row.Name == "Report"), dialog.Layouts[0], insertAfter: false);
        dialog.Layouts.Single(row => row.Name == "Layout").PaperSize = LayoutPaperSize.Layout;
        // The GUID folder is not created here, so the export must create the file's directory.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "plan.pdf");

        // CreateJob turns the selected rows, in their current order, into the job written to that
        // path.
        _fixture.Services.GetRequiredService<ILayoutPrintWorkflowService>().ExportPdf(doc, dialog.CreateJob(path));

        using var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        // Two pages: Spare was left out.
        Assert.Equal(2, pdf.PageCount);
        // Report: A4 landscape; Layout: its own 420 x 297 mm, landscape (in points).
        Assert.Equal(297 / 25.4 * 72, pdf.Pages[0].Width.Point, 0);
        Assert.Equal(420 / 25.4 * 72, pdf.Pages[1].Width.Point, 0);
        // The GM ran and the tables were made on the way.
        Assert.Equal("5", doc.InstanceDefinitions.Find("Report_Hydrostatics")!.GetReferences(0).Single().Attributes.GetUserString("gm corr."));
        Assert.Contains(doc.Objects, o => o.Attributes.Name == "TABLE_TXT_CARGO_TOTAL_BODY_R1C1");
        // Redraw must be switched back on once the export ends.
        Assert.True(doc.Views.RedrawEnabled);
        // Removes the GUID folder and the PDF in it.
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public void PrintLayouts_InvalidJob_IsRefusedAndWritesNothing()
    {
        var (doc, layout) = LayoutDocument();
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
        // A single page option with only LayoutId set and every other property at its default.
        var unchosen = new LayoutPrintJob { FilePath = path, Pages = [new LayoutPrintOptions { LayoutId = layout.MainViewport.Id }] };

        Assert.Throws<ArgumentException>(() =>
            _fixture.Services.GetRequiredService<ILayoutPrintWorkflowService>().ExportPdf(doc, unchosen));

        // The refusal comes before anything is written: no file and no tables.
        Assert.False(File.Exists(path));
        Assert.DoesNotContain(doc.Objects, o => o.Attributes.Name.StartsWith("TABLE_"));
    }

    [Fact]
    public void SetCargoLayerVisibility_ShowsEachParallelDetailItsCargoLayersInOneUndo()
    {
        var (doc, layout) = LayoutDocument();
        // Each added detail is named after its projection, which is how the dictionary below finds
        // it.
        foreach (var p in new[] { DefinedViewportProjection.Front, DefinedViewportProjection.Right, DefinedViewportProjection.Perspective })
            layout.AddDetailView(p.ToString(), new Point2d(0, 0), new Point2d(100, 50), p);
        // On a saved file opened again; what it sets is kept when that is saved and opened again.
        (doc, layout) = SaveAndOpen(doc);
        // Maps each projection to its detail's id by parsing the detail's name back into the enum.
        var details = layout.GetDetailViews().ToDictionary(d => (DefinedViewportProjection)Enum.Parse(typeof(DefinedViewportProjection), d.Attributes.Name), d => d.Id);
        // Per-viewport visibility of a layer, found by its full path, in the detail of the given
        // projection.
        bool Visible(string layer, DefinedViewportProjection p) =>
            LayerUtils.FindLayerByFullPath(doc, layer)!.GetPerViewportVisible(details[p]);

        // Run once and undone: Undo must succeed and return Box to visible in Top and SideView to
        // visible in Right.
        Assert.Equal(Result.Success, Run(new SetCargoLayerVisibility(), doc));
        Assert.True(doc.Undo());
        Assert.True(Visible("Cargo::Box", DefinedViewportProjection.Top));
        Assert.True(Visible("Cargo::SideView", DefinedViewportProjection.Right));
        // Run again, and the result is checked after a further save and reopen.
        Assert.Equal(Result.Success, Run(new SetCargoLayerVisibility(), doc));
        (doc, _) = SaveAndOpen(doc);

        // Expected per detail: Top shows TopView and hides Box; Front shows SideView and hides
        // TopView; Right shows AftView and POL and hides SideView.
        Assert.True(Visible("Cargo::TopView", DefinedViewportProjection.Top));
        Assert.False(Visible("Cargo::TopView", DefinedViewportProjection.Front));
        Assert.True(Visible("Cargo::SideView", DefinedViewportProjection.Front));
        Assert.False(Visible("Cargo::SideView", DefinedViewportProjection.Right));
        Assert.True(Visible("Cargo::AftView", DefinedViewportProjection.Right));
        Assert.True(Visible("Cargo::POL", DefinedViewportProjection.Right));
        Assert.False(Visible("Cargo::Box", DefinedViewportProjection.Top));
        // The perspective detail keeps the layers' own visibility.
        Assert.True(Visible("Cargo::Box", DefinedViewportProjection.Perspective));
    }

    private static Result Run(Command command, RhinoDoc doc, params string[] answers)
    {
        // Each answer goes on its own line, with a closing newline; with no answers the reader
        // holds a single empty line.
        RhinoApp.CommandLineIn = new StringReader(string.Join("\n", answers) + "\n");
        return RhinoApp.RunCommand(command, doc, RunMode.Interactive);
    }

    /// <summary>
    /// Single throws if no object, or more than one, has that exact name.
    /// </summary>
    private static string Text(RhinoDoc doc, string name) =>
        ((TextEntity)doc.Objects.Single(o => o.Attributes.Name == name).Geometry).PlainText;

    private static string Scale(DetailViewObject detail)
    {
        // With Scale_1_X the text comes back as "1 : N", for example "1 : 650".
        detail.GetFormattedScale(DetailViewObject.ScaleFormat.Scale_1_X, out var scale);
        return scale;
    }

    /// <summary>The DefaultLayout group: a 100 x 50 frame at (10, 10) on the page, the active view.</summary>
    private static Guid AddFrame(RhinoDoc doc, RhinoPageView layout)
    {
        // The frame goes into page space on the Layout page's viewport and into a new
        // "DefaultLayout" group, with that page made the active view before it is added.
        var attributes = new ObjectAttributes { Space = ActiveSpace.PageSpace, ViewportId = layout.MainViewport.Id };
        attributes.AddToGroup(doc.Groups.Add("DefaultLayout"));
        doc.Views.ActiveView = layout;
        return doc.Objects.AddCurve(new Rectangle3d(Plane.WorldXY, new Point3d(10, 10, 0), new Point3d(110, 60, 0)).ToPolyline().ToPolylineCurve(), attributes);
    }

    /// <summary>The document saved and opened again, with its "Layout" page as the active view.</summary>
    private (RhinoDoc Doc, RhinoPageView Layout) SaveAndOpen(RhinoDoc doc)
    {
        // Reopening gives new view objects, so the Layout page is looked up again by name and made
        // active.
        doc = _fixture.SaveAndOpen(doc);
        var layout = doc.Views.GetPageViews().Single(page => page.PageName == "Layout");
        doc.Views.ActiveView = layout;
        return (doc, layout);
    }

    private (RhinoDoc Doc, RhinoPageView Layout) LayoutDocument()
    {
        var doc = _fixture.NewDocument();
        // Ship type, extent corner points and deck heights as document strings, in millimetres.
        doc.Strings.SetString("Ship_Type", "SampleShip");
        doc.Strings.SetString("Ship_MinPoint", "0,-10000,0");
        doc.Strings.SetString("Ship_MaxPoint", "100000,10000,30000");
        doc.Strings.SetString("Ship_DeckHeights", "0,8000");
        // Creates each cargo layer path if it is missing, parents included.
        foreach (var layer in new[]
                 {
                     "Cargo::POL::Rotterdam", "Cargo::POD::Houston", "Cargo::POD::Antwerp", "Cargo::Ref::A", "Cargo::Ref::B",
                     "Cargo::Box", "Cargo::TopView", "Cargo::SideView", "Cargo::AftView",
                 })
            LayerUtils.FindLayerByFullPath(doc, layer, createIfMissing: true);
        // Cargo A at x = 30 m bound for Houston; cargo B at x = 70 m bound for Antwerp.
        AddCargo(doc, "A", "Houston", 30);
        AddCargo(doc, "B", "Antwerp", 70);

        var layout = doc.Views.AddPageView("Layout", 420, 297);
        var detail = layout.AddDetailView("Top", new Point2d(10, 100), new Point2d(410, 290), DefinedViewportProjection.Top)!;
        // 650 model millimetres to 1 page millimetre, i.e. 1:650, the scale ScaleLayout starts
        // from.
        detail.DetailGeometry.SetScale(650, UnitSystem.Millimeters, 1, UnitSystem.Millimeters);

        // The GM report blocks on their own page.
        HydrostaticTests.AddReportPage(doc);

        return (doc, layout);
    }

    /// <summary>A 1025 t box 10 x 10 x 4 m on the centreline at x metres, 10 m up.</summary>
    private static void AddCargo(RhinoDoc doc, string reference, string destination, double xMetres)
    {
        // Centred on the block origin: ±5000, ±5000, ±2000 mm, i.e. 10 × 10 × 4 m.
        var box = Brep.CreateFromBox(new Box(new BoundingBox(-5000, -5000, -2000, 5000, 5000, 2000)))!;
        var index = doc.InstanceDefinitions.Add("Cargo" + reference, string.Empty, Point3d.Origin, new GeometryBase[] { box }, null);
        var attributes = new ObjectAttributes();
        attributes.SetUserString("POL", "Rotterdam");
        attributes.SetUserString("POD", destination);
        attributes.SetUserString("Ref", reference);
        // Weight in tonnes and dimensions in metres, read as user strings; 10 × 10 × 4 gives each
        // box's 400 m3.
        attributes.SetUserString("Weight", "1025");
        attributes.SetUserString("Length", "10");
        attributes.SetUserString("Width", "10");
        attributes.SetUserString("Height", "4");
        // x metres × 1000 gives millimetres; z = 10000 mm places the centre 10 m up.
        doc.Objects.AddInstanceObject(index, Transform.Translation(xMetres * 1000, 0, 10000), attributes);
    }
}
