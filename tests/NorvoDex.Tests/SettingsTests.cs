/*
 * Exercises SettingViewModel and the view models it opens on new sample-ship documents, each bound
 * through a service scope: the user settings file, profile and project document strings, project
 * file creation, colour by port, cargo label fields and layer-group visibility. A module
 * initializer points XDG_CONFIG_HOME at a temp folder so that, under Mono, ApplicationData and the
 * settings file land there. OpenSettingsWithScope sets the scope's DocumentContext.Doc before
 * resolving SettingViewModel, so the view model works on that document; after a reopen the context
 * has to be set again. PrepareProject supplies the profile, the project directory and the name in
 * the order the project-file commands read them.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Service.Cargo;
using NorvoDex.Plugin.Commands;
using NorvoDex.Plugin.Services;
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Plugin.UI.ViewModels;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace NorvoDex.Tests;

/// <summary>
/// The settings view's jobs through SettingViewModel and what it opens, as the plug-in's container
/// joins them, on stand-in documents of the sample ship.
/// </summary>
[Collection("Plugin")]
public class SettingsTests
{
    /// <summary>
    /// The user settings file lives under ApplicationData, which Mono reads from XDG_CONFIG_HOME.
    /// It is pointed at a temp folder before any test code runs, so no test touches a real
    /// user's NorvoDexSettings.json; the folder goes when the test run ends.
    /// </summary>
    private static readonly string AppDataRoot =
        Path.Combine(Path.GetTempPath(), "norvodex-tests-appdata-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs once when the test module loads, before any other code in it, so the first lookup of
    /// ApplicationData already sees the temp folder.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTempAppData()
    {
        // Only lookups that read XDG_CONFIG_HOME are affected; the first test checks that
        // ApplicationData really moved.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppDataRoot);
        // xunit runs the tests in their own AppDomain, which unloads rather than exits.
        AppDomain.CurrentDomain.DomainUnload += (_, _) =>
        {
            // A folder that is already gone (DirectoryNotFoundException is an IOException) or is
            // still in use must not fail the unload.
            try { Directory.Delete(AppDataRoot, true); } catch (IOException) { }
        };
    }

    /// <summary>
    /// Shared plug-in fixture; gives the container and SaveAndOpen.
    /// </summary>
    private readonly PluginFixture _plugin;

    public SettingsTests(PluginFixture plugin) => _plugin = plugin;

    [Fact]
    public void UserSettings_SaveWritesTheFile_ResetReadsItBack_ADamagedFileGivesDefaults()
    {
        // A guard: if the redirect did not take, the test stops here before any settings file is
        // written.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        Assert.StartsWith(AppDataRoot, appData);
        var settingsFile = Path.Combine(appData, "NorvoDex", "NorvoDexSettings.json");
        var (vm, _) = OpenSettings();

        // Padded on purpose; the saved JSON must hold the trimmed name.
        vm.UserName = " Ann ";
        vm.JobId = "J-7";
        vm.ProjectDirectoryPath = "/projects";
        vm.SaveCommand.Execute(null);

        // The file is parsed directly, so the JSON keys and nesting are checked and not only the
        // view model's copy.
        var json = JObject.Parse(File.ReadAllText(settingsFile));
        Assert.Equal("Ann", (string?)json["profileInfo"]?["name"]);
        Assert.Equal("J-7", (string?)json["profileInfo"]?["jobId"]);
        Assert.Equal("/projects", (string?)json["projectDirectory"]?["rootPath"]);

        // Reset reloads the saved file, dropping the unsaved change and clearing IsDirty.
        vm.UserName = "Bob";
        vm.ResetCommand.Execute(null);
        Assert.Equal("Ann", vm.UserName);
        Assert.False(vm.IsDirty);

        // With malformed JSON, Reset falls back to defaults (empty strings) rather than throwing.
        File.WriteAllText(settingsFile, "{ damaged");
        vm.ResetCommand.Execute(null);
        Assert.Equal(string.Empty, vm.UserName);
        Assert.Equal(string.Empty, vm.ProjectDirectoryPath);
    }

    [Fact]
    public void ProfileAndProjectInfo_AreWrittenAsDocumentStrings()
    {
        var (vm, doc) = OpenSettings();

        vm.UserName = "Ann";
        vm.JobId = "J-7";
        // The sync writes the profile to Custom_Planner and Custom_JobId; the padded project name
        // must arrive trimmed in Custom_Project.
        vm.SyncProfileToDocumentCommand.Execute(null);
        vm.ProjectName = " Deck plan ";
        vm.ProjectRevision = "B";
        vm.UpdateDocumentInfoCommand.Execute(null);

        Assert.Equal("Ann", doc.Strings.GetValue("Custom_Planner"));
        Assert.Equal("J-7", doc.Strings.GetValue("Custom_JobId"));
        Assert.Equal("Deck plan", doc.Strings.GetValue("Custom_Project"));
        Assert.Equal("B", doc.Strings.GetValue("Custom_Revision"));
        Assert.Equal("Profile and document are in sync.", vm.SyncStatus);
        Assert.Equal("Document info updated.", vm.ProjectInfoStatusText);
    }

    [Fact]
    public void SaveAsNewProject_WritesThe3dmUnderTheProjectDirectory_AndNeverOverwritesIt()
    {
        var (vm, doc) = OpenSettings();
        var projectDir = PrepareProject(vm, "Deck plan");
        // Joins job id, upper-cased ship type followed by -TYPE, project name, Today() and the
        // user name in parentheses.
        var expected = Path.Combine(projectDir, $"J-7 SAMPLESHIP-TYPE Deck plan {Today()} (Ann).3dm");

        vm.SaveAsNewProjectCommand.Execute(null);

        Assert.Equal("Project created: " + expected, vm.ProjectInfoStatusText);
        // The document itself is now saved as that file.
        Assert.Equal(expected, doc.Path);
        Assert.True(File.Exists(expected));

        // The file's content is replaced, so any overwrite by the second run would show.
        File.WriteAllText(expected, "kept");
        vm.SaveAsNewProjectCommand.Execute(null);

        Assert.StartsWith("Project creation cancelled: the file already exists", vm.ProjectInfoStatusText);
        Assert.Equal("kept", File.ReadAllText(expected));
    }

    [Fact]
    public void CreateProjectCommand_RefusesAMissingProjectName_ThenWritesTheProject()
    {
        var (vm, doc) = OpenSettings();
        // An empty project name, so CreateProject has nothing to name the file with.
        var projectDir = PrepareProject(vm, projectName: "");

        // Fails and leaves the project directory empty.
        Assert.Equal(Result.Failure, RhinoApp.RunCommand(new CreateProject(), doc, RunMode.Interactive));
        Assert.Empty(Directory.GetFiles(projectDir));

        // Once the name is in the document strings the same command writes the file.
        vm.ProjectName = "Tween";
        vm.UpdateDocumentInfoCommand.Execute(null);
        Assert.Equal(Result.Success, RhinoApp.RunCommand(new CreateProject(), doc, RunMode.Interactive));
        Assert.True(File.Exists(Path.Combine(projectDir, $"J-7 SAMPLESHIP-TYPE Tween {Today()} (Ann).3dm")));
    }

    [Fact]
    public void ColourByPort_ApplyMovesCargoOntoThePortLayer_AndAPickedColourChangesIt()
    {
        // The services are taken from the scope so they share its DocumentContext.
        var (_, doc, scope) = OpenSettingsWithScope();
        var cargoId = AddCargo(doc, out _);
        var services = scope.ServiceProvider;
        var cargoService = services.GetRequiredService<ICargoService>();
        var projectSettings = services.GetRequiredService<IProjectSettingService>();
        var dataProvider = services.GetRequiredService<IDataProvider>();
        // The data provider is loaded with the document's cargo, and the dispatcher is pumped
        // until its member lists settle, so the Oslo port is listed before the view model is
        // built.
        dataProvider.ReplaceCargos(cargoService.LoadCargos(doc));
        CargoPanelTests.RunDispatcherUntil(dataProvider.WaitUntilMemberListsStableAsync());
        // Opened as SettingViewModel opens it.
        var vm = new CargoConfigurationViewModel(services.GetRequiredService<DocumentContext>(), dataProvider, projectSettings, cargoService);

        // Colour by POD puts the cargo on Cargo::POD::Oslo and records POD as the active
        // colouring.
        vm.SelectedColorBy = ColorBy.Pod;
        vm.ApplyColorByCommand.Execute(null);

        // The cargo's layer is read back from its attributes after the apply.
        var layer = doc.Layers[doc.Objects.FindId(cargoId).Attributes.LayerIndex];
        Assert.Equal("Cargo::POD::Oslo", layer.FullPath);
        Assert.Equal(ColorBy.Pod, cargoService.GetActiveLayer(doc));

        // The colour picker hands its choice to the same call, then shows it on the port; the
        // second pick replaces the first one's brush.
        var port = vm.Ports.Single(p => p.Name == "Oslo");
        // Two picks in turn; each must report success and update the port's brush.
        foreach (var (r, g, b) in new (byte, byte, byte)[] { (10, 20, 30), (40, 50, 60) })
        {
            Assert.True(projectSettings.UpdatePortColor(doc, ColorBy.Pod, "Oslo", r, g, b));
            port.SetColor(System.Windows.Media.Color.FromRgb(r, g, b));
        }
        // The layer keeps the last pick, and 40, 50, 60 is 0x28, 0x32, 0x3C in hex.
        var colour = doc.Layers[layer.Index].Color;
        Assert.Equal((40, 50, 60), (colour.R, colour.G, colour.B));
        Assert.Equal("#28323C", port.ColorText);
    }

    [Fact]
    public void LabelFields_ChosenInTheDialog_AreStoredAndTheCargoLabelsRewritten()
    {
        // AddCargo supplies the Crate block whose labels are checked at the end.
        var (vm, doc, scope) = OpenSettingsWithScope();
        AddCargo(doc, out _);
        // On a saved file opened again; the labels are kept when that is saved and opened again.
        doc = _plugin.SaveAndOpen(doc);
        // The reopened document replaces the disposed one in the scope's context, or the services
        // would act on the old document.
        scope.ServiceProvider.GetRequiredService<DocumentContext>().Doc = doc;
        var projectSettings = scope.ServiceProvider.GetRequiredService<IProjectSettingService>();
        // Built as SettingViewModel builds it, from the document's current fields.
        var dialog = new MultiSelectDialogViewModel(
            "Cargo label",
            CargoLabelFields.Names.ToArray(),
            CargoLabelFields.ToNames(projectSettings.GetCargoLabelFields(doc)),
            standardValues: CargoLabelFields.ToNames(CargoLabelFields.StandardFields));
        // POD is checked in addition to the fields the dialog was opened with.
        dialog.Items.Single(item => item.Value == "POD").IsChecked = true;

        // The dialog's Apply hands the checked names to SettingViewModel, which applies them.
        var fields = CargoLabelFields.FromNames(dialog.GetSelectedValues());
        // ApplyLabelFields is non-public, so it is found by name through reflection; a rename
        // makes GetMethod return null and this line throw.
        typeof(SettingViewModel).GetMethod("ApplyLabelFields", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(vm, new object[] { fields });
        // Reopened so the fields and labels are checked as stored in the file.
        doc = _plugin.SaveAndOpen(doc);

        // The stored fields hold Item and PortOfDestination.
        Assert.Equal(CargoLabelField.Item | CargoLabelField.PortOfDestination, projectSettings.GetCargoLabelFields(doc));
        // Six text objects named "Cargo Label" in the Crate definition, each rewritten with both
        // fields.
        var labels = doc.InstanceDefinitions.Find("Crate")!.GetObjects().Where(obj => obj.Name == "Cargo Label").ToArray();
        Assert.Equal(6, labels.Length);
        Assert.All(labels, label => Assert.Equal("Item: Crate POD: Oslo", ((TextEntity)label.Geometry).PlainText));
    }

    [Fact]
    public void LayerVisibility_ListsTheShipsGroups_AndAToggleHidesTheirLayers()
    {
        var (vm, doc) = OpenSettings();
        // Creates Ship::Hull so the Vessel group has one layer to find.
        var hullLayer = LayerUtils.FindLayerByFullPath(doc, "Ship::Hull", createIfMissing: true)!;
        var layers = vm.LayerManagement;

        // Activate fills Groups; the test calls Deactivate at the end.
        layers.Activate();

        // Groups come in this order: Vessel, Covers, Cargo.
        Assert.Equal(new[] { "Vessel", "Covers", "Cargo" }, layers.Groups.Select(group => group.Name));
        var hull = layers.Groups[0].Items.Single(item => item.Label == "Hull");
        Assert.True(hull.IsVisible);
        Assert.Equal("1 of 1 layers found", hull.Detail);
        // In this document the first Covers item cannot be toggled.
        Assert.False(layers.Groups[1].Items[0].CanToggle);

        // The toggle hides the document layer and the item's IsVisible follows it.
        hull.ToggleCommand.Execute(null);

        Assert.False(doc.Layers[hullLayer.Index].IsVisible);
        Assert.False(hull.IsVisible);
        layers.Deactivate();
    }

    private (SettingViewModel Vm, RhinoDoc Doc) OpenSettings()
    {
        // Drops the scope for tests that need only the view model and the document.
        var (vm, doc, _) = OpenSettingsWithScope();
        return (vm, doc);
    }

    /// <summary>A panel scope on a fresh sample-ship document, as the dock panel makes one.</summary>
    private (SettingViewModel Vm, RhinoDoc Doc, IServiceScope Scope) OpenSettingsWithScope()
    {
        var doc = _plugin.NewDocument();
        doc.Strings.SetString("Ship_Type", "SampleShip");
        var scope = _plugin.Services.CreateScope();
        // The context gets its document before SettingViewModel is resolved from the same scope.
        scope.ServiceProvider.GetRequiredService<DocumentContext>().Doc = doc;
        return (scope.ServiceProvider.GetRequiredService<SettingViewModel>(), doc, scope);
    }

    /// <summary>Saves the user settings with a fresh project directory, syncs the profile and sets the project name.</summary>
    private static string PrepareProject(SettingViewModel vm, string projectName)
    {
        // Placed under AppDataRoot so it is removed along with that folder.
        var projectDir = Path.Combine(AppDataRoot, "projects-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(projectDir);
        vm.UserName = "Ann";
        vm.JobId = "J-7";
        vm.ProjectDirectoryPath = projectDir;
        // Save stores the directory in the user settings, the sync writes the profile to the
        // document, and the update writes the name.
        vm.SaveCommand.Execute(null);
        vm.SyncProfileToDocumentCommand.Execute(null);
        vm.ProjectName = projectName;
        vm.UpdateDocumentInfoCommand.Execute(null);
        return projectDir;
    }

    /// <summary>
    /// "ddMMMMyyyy" in the invariant culture: two-digit day, full English month name and four-digit
    /// year with no separators, then upper-cased.
    /// </summary>
    private static string Today() =>
        DateTime.Today.ToString("ddMMMMyyyy", CultureInfo.InvariantCulture).ToUpperInvariant();

    /// <summary>One cargo block (POL Hamburg, POD Oslo) and the cargo layers of the ship template.</summary>
    private static Guid AddCargo(RhinoDoc doc, out int definitionIndex)
    {
        // Creates the cargo layer paths first, parents included.
        foreach (var path in new[] { "Cargo::POL", "Cargo::POD", "Cargo::Ref", "Cargo::Detailtext", "Cargo::Modeltext" })
            LayerUtils.FindLayerByFullPath(doc, path, createIfMissing: true);
        // 2000 × 1000 × 500 mm, agreeing with the Length 2, Width 1 and Height 0.5 m user strings.
        var body = new Box(Plane.WorldXY, new Interval(0, 2000), new Interval(0, 1000), new Interval(0, 500)).ToBrep();
        definitionIndex = doc.InstanceDefinitions.Add("Crate", string.Empty, Point3d.Origin, new GeometryBase[] { body }, null);
        var attributes = new ObjectAttributes();
        foreach (var (key, value) in new[] { ("POL", "Hamburg"), ("POD", "Oslo"), ("Ref", "R1"), ("Items", "Crate"),
                     ("Length", "2"), ("Width", "1"), ("Height", "0.5"), ("Weight", "3") })
            attributes.SetUserString(key, value);
        // Placed with the identity transform, at the block's own origin.
        return doc.Objects.AddInstanceObject(definitionIndex, Transform.Identity, attributes);
    }
}
