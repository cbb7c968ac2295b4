/*
 * Drives the cargo panel's view models and services against a fresh Rhino document for each test,
 * with the ship's extent stored as two document strings. Cargo reaches the document through the
 * create editor, through a packing list written with ClosedXML, or as hand-built block instances.
 * Each test then reads back the block instances, their user text and the view models' figures.
 * Asynchronous refreshes are waited for by pumping the dispatcher, not by blocking on the task.
 */
using System.Windows.Threading;
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Models.Cargo;
using NorvoDex.Core.Service.Abstraction;
using NorvoDex.Plugin.Services;
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Plugin.UI.ViewModels;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Xunit;
using CargoKeys = NorvoDex.Core.Constants.UserTextKeys.Cargo;
using CoverKeys = NorvoDex.Core.Constants.UserTextKeys.Cover;

namespace NorvoDex.Tests;

/// <summary>
/// The cargo panel's jobs (cargo list, packing-list import, create/update cargo, covers) through
/// their view models, or, where a view model needs PresentationFramework at run time, through the
/// services the container gives it, in one scope per document as the panel makes them.
/// </summary>
[Collection("Plugin")]
public sealed class CargoPanelTests : IDisposable
{
    /// <summary>
    /// Each test gets its own scope, so services registered as scoped are shared within one test
    /// and dropped with it in Dispose.
    /// </summary>
    private readonly IServiceScope _scope;
    private readonly RhinoDoc _doc;

    public CargoPanelTests(PluginFixture fixture)
    {
        _scope = fixture.Services.CreateScope();
        _doc = fixture.NewDocument();
        // The ship's box runs X 0 to 100000, Y -10000 to 10000 and Z 0 to 20000. The loaded
        // counts, the ashore layout at Y -15000 and the covers' Loaded flags below are all
        // measured against it.
        _doc.Strings.SetString("Ship_MinPoint", "0,-10000,0");
        _doc.Strings.SetString("Ship_MaxPoint", "100000,10000,20000");
        // Set right after the scope is made, so anything taken from the scope later that reads
        // this context finds this test's document; the editor and import view models are built
        // from it.
        _scope.ServiceProvider.GetRequiredService<DocumentContext>().Doc = _doc;
    }

    public void Dispose() => _scope.Dispose();

    private T Get<T>() => _scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Without a template the editor creates new cargo. With one it opens that cargo selected and
    /// in update mode, so the same CreateCommand then updates it.
    /// </summary>
    private CreateUpdateCargoViewModel NewEditor(SpecialCargo? template = null) =>
        new(Get<DocumentContext>(), Get<IDataProvider>(), Get<ICargoBuilderService>(), Get<ICargoService>(),
            template, isSelected: template != null, isUpdateMode: template != null);

    /// <summary>
    /// Fills every field the create command checks. With width 2 and height 3, a length of 6 gives
    /// a volume of 36 at a weight of 12.5. The length is written in the invariant culture so that a
    /// fractional length keeps its "." separator.
    /// </summary>
    private static void Fill(CreateUpdateCargoViewModel editor, string items, string pol, double length)
    {
        editor.Items = items;
        editor.PortOfLoading = pol;
        editor.PortOfDes = "HOU";
        editor.Stackable = "No";
        editor.DeckOption = "Deck";
        editor.Weight.Input = "12.5";
        editor.Length.Input = length.ToString(System.Globalization.CultureInfo.InvariantCulture);
        editor.Width.Input = "2";
        editor.Height.Input = "3";
        editor.AutoGenerateLocalCog = true;
    }

    /// <summary>
    /// Cargo is told apart from other blocks by its port-of-loading user string, so the covers
    /// built in the covers test are not counted.
    /// </summary>
    private List<InstanceObject> CargoInstances() =>
        _doc.Objects.OfType<InstanceObject>().Where(o => o.Attributes.GetUserString(CargoKeys.PortOfLoading) != null).ToList();

    /// <summary>Runs the dispatcher (the provider's debounce timer ticks on it) until the task ends.</summary>
    internal static void RunDispatcherUntil(Task task)
    {
        // Pushing a nested frame runs this dispatcher's queue on this thread, including the
        // provider's timer ticks, until frame.Continue turns false.
        var dispatcher = Dispatcher.CurrentDispatcher;
        var frame = new DispatcherFrame();
        // Stop is called from pool threads, so it posts the change to this dispatcher at Send
        // priority to end the frame.
        void Stop() => dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => frame.Continue = false));
        task.ContinueWith(_ => Stop(), TaskScheduler.Default);
        // After 10000 ms the timer ends the frame anyway, so a task that never finishes fails the
        // assertion below instead of hanging the run.
        using var guard = new Timer(_ => Stop(), null, 10000, Timeout.Infinite);
        Dispatcher.PushFrame(frame);
        Assert.True(task.IsCompleted);
    }

    private void CreateBox(string items, string pol, double length)
    {
        var editor = NewEditor();
        Fill(editor, items, pol, length);
        editor.CreateCommand.Execute(null);
    }

    [Fact]
    public void CargoList_RefreshLoadsLaysOutFiltersAndSelects()
    {
        // Volumes are 6·2·3 = 36 and 4·2·3 = 24, so 60 in total, and the weights are 12.5 each, so
        // 25 in total.
        CreateBox("Transformer", "RTM", 6);
        CreateBox("Generator", "ANR", 4);
        // The generator is put on board (its CoG inside the ship's box); the transformer stays ashore.
        var generator = CargoInstances().Single(o => o.Attributes.GetUserString(CargoKeys.Items) == "Generator");
        _doc.Objects.Transform(generator, Transform.Translation(10000, 19000, 0), true);
        var list = Get<CargoListViewModel>();
        var provider = Get<IDataProvider>();

        // The refresh as CargoListViewModel.LoadCargosAsync runs it (Mono's WindowsBase lacks
        // Dispatcher.Yield, which the command awaits first).
        provider.ReplaceCargos(Get<ICargoService>().LoadCargos(_doc));
        // The member lists settle through the provider's debounce timer, which ticks on the
        // dispatcher, so the wait must pump it.
        RunDispatcherUntil(provider.WaitUntilMemberListsStableAsync());
        Get<ICargoSortService>().ApplyLayout(_doc, list.CargoGroupsView.Cast<SpecialCargoGroup>().SelectMany(g => g.Cargos).ToList(), provider.Cargos.ToList());

        var total = list.CargoSummaryViewModel.Rows[0];
        Assert.Equal((2, 25.0, 6 * 2 * 3 + 4 * 2 * 3.0), (total.Count, total.Weight, total.Volume));
        // One of two equal 12.5 t cargos is on board, and 12.5 / 25 = 50 %.
        Assert.Equal(50, list.CargoSummaryViewModel.LoadedWeightPercentage);
        var status = Get<StatusBarViewModel>();
        Assert.Equal((2, 1, 1), (status.TotalCargo, status.LoadedCargo, status.UnloadedCargo));
        // Unloaded cargo is laid out in rows from the ship's min X, 5000 mm below it (min Y -10000).
        var ashore = CargoInstances().Single(o => o.Attributes.GetUserString(CargoKeys.Items) == "Transformer").GetWorldBoundingBox();
        // Min X 0 is the ship's min X, and Max Y -15000 is -10000 less 5000.
        Assert.Equal((0, -15000), (ashore.Min.X, ashore.Max.Y));

        var dialog = new MultiSelectDialogViewModel("Filter POL", list.AllPortOfLoading.ToArray(), list.CargoFilter.SelectedPols.ToArray());
        // Sorting puts "All" first (false sorts before true) and the ports after it
        // alphabetically, so the check does not rest on the dialog's own order.
        Assert.Equal(new[] { "All", "ANR", "RTM" }, dialog.Items.Select(i => i.Value).OrderBy(v => v != "All").ThenBy(v => v));
        dialog.ClearCommand.Execute(null);
        dialog.Items.Single(i => i.Value == "RTM").IsChecked = true;
        list.CargoFilter.SetSelectedPols(dialog.GetSelectedValues());
        list.IsGroupView = false;
        Assert.Equal("RTM", list.PolFilterLabel);
        var row = Assert.Single(list.CargosView.Cast<SpecialCargo>());
        Assert.Equal("Transformer", row.Items);

        list.SelectOnDocument(row);
        // IsSelected(false) is above zero while the object is selected and 0 once it is
        // deselected.
        Assert.True(_doc.Objects.FindId(row.Id).IsSelected(false) > 0);
        list.DeselectOnDocument(row);
        Assert.Equal(0, _doc.Objects.FindId(row.Id).IsSelected(false));
    }

    /// <summary>The user's side of the import dialog: the file they pick and the messages they see.</summary>
    private sealed class User : IFilePicker, IUserNotificationService
    {
        public string? File;
        public readonly List<string> Errors = new(), Infos = new();
        public string PickPackingListFile() => File!;
        /// <summary>
        /// Warnings and errors both go to Errors, so a test counts either kind.
        /// </summary>
        public void ShowWarning(string message, string title) => Errors.Add(message);
        public void ShowError(string message, string title) => Errors.Add(message);
        public void ShowInfo(string message, string title) => Infos.Add(message);
    }

    /// <summary>
    /// The same User serves as the file picker and as the notifier.
    /// </summary>
    private ImportCargoViewModel NewImport(User user) =>
        new(Get<DocumentContext>(), Get<ICargoImportService>(), Get<IPackingListPreviewReader>(), user, user);

    [Fact]
    public void ImportPackingList_OneCargoBlockPerUnit_RowMissingPolReportedAndLeftOut()
    {
        // A GUID in the temp file name keeps runs from sharing a file.
        var user = new User { File = Path.Combine(Path.GetTempPath(), $"packing-{Guid.NewGuid():N}.xlsx") };
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.AddWorksheet("Packing list");
            // Row 1 is the header. Crate has quantity 2, and Pump has an empty POL.
            sheet.Cell(1, 1).InsertData(new[]
            {
                new object[] { "Items", "Qty", "Length [m]", "Width [m]", "Height [m]", "Weight [t]", "POL", "POD", "Stackable", "Stow Req." },
                new object[] { "Crate", 2, 3, 2, 1, 5, "RTM", "HOU", "Yes", "Deck" },
                new object[] { "Pump", 1, 2, 1, 1, 3, "", "HOU", "No", "Hold" },
            });
            workbook.SaveAs(user.File);
        }

        var import = NewImport(user);
        import.BrowseCommand.Execute(null);
        // The header is not a preview row: the first row starts with Crate.
        Assert.Equal("Crate", import.PreviewRows!.Table.Rows[0][0]);
        Assert.True(import.ImportCommand.CanExecute(null));
        var closed = (bool?)null;
        import.RequestClose += ok => closed = ok;
        import.ImportCommand.Execute(null);

        Assert.True(closed);
        // Two data rows are read. Crate's quantity 2 gives two inserted blocks, and Pump fails
        // because its POL is missing.
        Assert.Equal("Rows: 2\n Inserted: 2\n Failed: 1", Assert.Single(user.Infos));
        var crates = CargoInstances();
        Assert.Equal(2, crates.Count);
        // Each block keeps the sheet's values as text: weight 5, length 3, and the reference
        // POL-POD.
        Assert.All(crates, c => Assert.Equal(("Crate", "RTM", "HOU", "RTM-HOU", "5", "3"),
            (c.Attributes.GetUserString(CargoKeys.Items), c.Attributes.GetUserString(CargoKeys.PortOfLoading),
             c.Attributes.GetUserString(CargoKeys.PortOfDestination), c.Attributes.GetUserString(CargoKeys.Reference),
             c.Attributes.GetUserString(CargoKeys.Weight), c.Attributes.GetUserString(CargoKeys.Length))));
    }

    [Fact]
    public void ImportPackingList_FileThatIsNotAPackingListIsReportedAndImportsNothing()
    {
        var user = new User { File = Path.Combine(Path.GetTempPath(), $"notes-{Guid.NewGuid():N}.xlsx") };
        // Plain text under an .xlsx name, so the file is no workbook at all.
        File.WriteAllText(user.File, "just some notes");

        var import = NewImport(user);
        import.BrowseCommand.Execute(null);

        Assert.Single(user.Errors);
        Assert.Equal(user.Errors[0], import.StatusText);
        Assert.False(import.ImportCommand.CanExecute(null));
        Assert.Empty(CargoInstances());
    }

    [Fact]
    public void CreateCargo_BecomesBlockWithUserText_UpdateChangesDefinitionInPlace()
    {
        var editor = NewEditor();
        Fill(editor, "Transformer", "RTM", 6);
        Assert.True(editor.CreateCommand.CanExecute(null));
        var closed = (bool?)null;
        editor.RequestClose += ok => closed = ok;
        editor.CreateCommand.Execute(null);

        Assert.True(closed);
        var instance = Assert.Single(CargoInstances());
        Assert.Equal("RTM", instance.Attributes.GetUserString(CargoKeys.PortOfLoading));
        Assert.Equal("RTM-HOU", instance.Attributes.GetUserString(CargoKeys.Reference));
        Assert.Equal("6", instance.Attributes.GetUserString(CargoKeys.Length));
        var definition = instance.InstanceDefinition;

        // The cargo is read back from the document and opened again as the update template.
        var cargo = Get<ICargoService>().LoadCargos(_doc).Single();
        var update = NewEditor(cargo);
        Assert.Equal("Transformer", update.Items);
        update.Length.Input = "8";
        update.CreateCommand.Execute(null);

        instance = Assert.Single(CargoInstances());
        // The same definition object shows that the block was redefined in place rather than
        // replaced.
        Assert.Same(definition, instance.InstanceDefinition);
        Assert.Equal("8", instance.Attributes.GetUserString(CargoKeys.Length));
        // Length 8 becomes a bounding box 8000 long in X, checked to 6 decimals.
        Assert.Equal(8000, instance.GetWorldBoundingBox().Diagonal.X, 6);
    }

    [Fact]
    public void CreateCargo_FromPickedBlockFile_TakesItsSizeFromTheFile()
    {
        var blockFile = Path.Combine(Path.GetTempPath(), $"cargo-{Guid.NewGuid():N}.3dm");
        var source = RhinoDoc.Create(null);
        // A 4000 × 1000 × 500 box, saved as the block file the editor reads its size from.
        source.Objects.AddBrep(Brep.CreateFromBox(new Box(new BoundingBox(0, 0, 0, 4000, 1000, 500)))!, null);
        Assert.True(source.WriteFile(blockFile, new FileWriteOptions()));

        var editor = NewEditor();
        Fill(editor, "Crate", "RTM", 6);
        // Clearing the typed sizes leaves the file as the only source of size.
        editor.Length.Input = editor.Width.Input = editor.Height.Input = null;
        editor.BlockPath = blockFile;
        Assert.True(editor.CreateCommand.CanExecute(null));
        editor.CreateCommand.Execute(null);

        var instance = Assert.Single(CargoInstances());
        // The file's 4000 and 500 become "4" and "0.5" here, a factor of 1000.
        Assert.Equal("4", instance.Attributes.GetUserString(CargoKeys.Length));
        Assert.Equal("0.5", instance.Attributes.GetUserString(CargoKeys.Height));
        Assert.Equal(blockFile, Get<ICargoService>().GetOriginTemplateFile(_doc, instance.Id));
    }

    [Fact]
    public void CreateCargo_InvalidInputKeepsCreateDisabled()
    {
        var editor = NewEditor();
        Fill(editor, "Transformer", "RTM", 6);
        editor.Weight.Input = "0";
        Assert.False(editor.CreateCommand.CanExecute(null));
        // Weight is restored before the blank port is tried, so each assertion has just one bad
        // field.
        editor.Weight.Input = "1";
        editor.PortOfLoading = " ";
        Assert.False(editor.CreateCommand.CanExecute(null));
    }

    [Fact]
    public void Covers_OfTheChosenTypeAreListedFromTheDocument()
    {
        var box = Brep.CreateFromBox(new Box(new BoundingBox(0, 0, 0, 10000, 5000, 500)))!;
        var definition = _doc.InstanceDefinitions.Add("Cover", "", Point3d.Origin, new GeometryBase[] { box }, null);
        // The covers are placed at X 0, 20000 and -200000, all at Z 1000. HC 1 and TD 1 lie inside
        // the ship's box, and HC 2 lies far outside it.
        foreach (var (id, name, x) in new[] { ("1", "HC 1", 0.0), ("2", "TD 1", 20000.0), ("3", "HC 2", -200000.0) })
        {
            var attributes = new ObjectAttributes();
            attributes.SetUserString(CoverKeys.Id, id);
            // TypeCoverKey 20 is read back as Capacity 20, and weight 30 as Weight 30.
            attributes.SetUserString(CoverKeys.TypeCoverKey, "20");
            attributes.SetUserString(CoverKeys.Name, name);
            attributes.SetUserString(CoverKeys.Weight, "30");
            _doc.Objects.AddInstanceObject(definition, Transform.Translation(x, 0, 1000), attributes);
        }

        var covers = Get<CoversViewModel>();
        // Choosing HatchCover leaves out TD 1, so only the two HC covers are listed.
        covers.SelectedCoverType = CoverType.HatchCover;

        Assert.Equal(new[] { ("HC 1", true), ("HC 2", false) },
            covers.Covers.Select(c => (c.Items, c.Loaded)).OrderBy(c => c.Items));
        Assert.All(covers.Covers, c => Assert.Equal((30.0, 20.0), (c.Weight, c.Capacity)));
    }

    /// <summary>The view the panel shows and its DataContext (the views are WPF types, read at run time).</summary>
    private static (string View, object? DataContext) Shown(MainViewModel main) =>
        (main.Navigation.Current.GetType().Name, main.Navigation.Current.GetType().GetProperty("DataContext")!.GetValue(main.Navigation.Current));

    [Fact]
    public void Panel_MainViewOpensOnTheCargoList_MenuAndCreateReachTheirViews()
    {
        var main = Get<MainViewModel>();
        // The main view model starts on the list, whose DataContext is the same CargoListViewModel
        // this scope gives out.
        Assert.Equal(("CargoListView", (object)Get<CargoListViewModel>()), Shown(main));

        main.Menu.ShowCoversCommand.Execute(null);
        Assert.Equal(("CoversView", (object)Get<CoversViewModel>()), Shown(main));
        main.Menu.ShowCargoList.Execute(null);
        Assert.Equal(("CargoListView", (object)Get<CargoListViewModel>()), Shown(main));

        // Create opens the editor in the panel; cancelling it returns to the list.
        Get<CargoListViewModel>().CreateCargoCommand.Execute(null);
        var (view, editor) = Shown(main);
        Assert.Equal("CreateUpdateCargoView", view);
        ((CreateUpdateCargoViewModel)editor!).CancelCommand.Execute(null);
        Assert.Equal(("CargoListView", (object)Get<CargoListViewModel>()), Shown(main));
    }
}
