/*
 * Starts with Rhino, builds a Microsoft dependency injection container, installs the UI exception
 * handler, then registers a dockable panel and opens a toolbar file. OnLoad subscribes to document
 * close, initializes logging and builds the container; a failure there aborts the load with a
 * dialog, while panel or toolbar failures are only logged and the load still succeeds. OnShutdown
 * undoes the load: it unsubscribes, disposes the container and shuts the logger down. Most
 * services are singletons; DocumentContext, the data provider, navigation and the view models are
 * scoped, so each scope created from Services gets its own instances.
 */
using NorvoDex.Core.Config;
using NorvoDex.Core.Service;
using NorvoDex.Core.Service.Abstraction;
using NorvoDex.Plugin.Properties;
using NorvoDex.Plugin.Services;
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Plugin.UI.Pannels;
using NorvoDex.Plugin.UI.ViewModels;
using NorvoDex.Rhino.Service;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Microsoft.Extensions.DependencyInjection;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using System.Diagnostics;
using System.IO;
using IClientService = NorvoDex.Plugin.Services.Abstraction.IClientService;
using ClientService = NorvoDex.Plugin.Services.ClientService;

namespace NorvoDex.Plugin;

public class NorvoDexPlugin : PlugIn
{
    /// <summary>
    /// AtStartup makes Rhino call OnLoad when Rhino starts, not when a command is first run.
    /// </summary>
    public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;
    /// <summary>
    /// Stays null until ConfigureServicesProvider succeeds and is null again after OnShutdown; the
    /// null-forgiving access in OnLoad relies on the build having just completed.
    /// </summary>
    public ServiceProvider? Services { get; private set; }

    public NorvoDexPlugin()
    {
        // Set in the constructor, so the static accessor works before OnLoad runs; OnShutdown does
        // not clear it.
        Instance = this;
    }

    public static NorvoDexPlugin? Instance { get; private set; }


    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        // The matching unsubscribe is in OnShutdown.
        RhinoDoc.CloseDocument += OnDocumentClose;
        // Runs before any Logger call in this method, including the error logging in the catch
        // blocks below.
        LoggerService.Init();
        Logger.Info($"Loaded {typeof(NorvoDexPlugin).Assembly.Location}");
        try
        {
            // Setup dependency injection container
            ConfigureServicesProvider();
            // Sits inside the same try as the container build, so a failure while resolving or
            // installing the handler also aborts the load.
            this.Services!.GetRequiredService<UiExceptionHandler>().Install();
        }
        catch (Exception ex)
        {
            Logger.Error("Error configuring dependency injection.", ex);
            // errorMessage is the ref parameter Rhino shows to the user; ErrorShowDialog marks the
            // load as failed.
            errorMessage = ex.Message;
            return LoadReturnCode.ErrorShowDialog;
        }

        try
        {
            // Kept in a separate try so that a missing icon, panel or toolbar still ends in
            // Success, with the container already built.
            var icon = Resources.ellarix_32x32;
            // Registers the panel by type rather than by instance.
            Panels.RegisterPanel(this, typeof(DockPanelHost), "Ellarix Panel", icon);
            TryLoadToolbar();
        }
        catch (Exception ex)
        {
            Logger.Error("Error loading panel/toolbar!", ex);
        }

        return LoadReturnCode.Success;
    }

    private void TryLoadToolbar()
    {
        // The toolbar file is expected in the same directory as the plug-in assembly.
        var pluginDir = Path.GetDirectoryName(typeof(NorvoDexPlugin).Assembly.Location);
        if (pluginDir == null)
        {
            Logger.Error("Toolbar directory return null!");
            return;
        }

        var rui = Path.Combine(pluginDir, "LoadPlanner.rui");

        if (!File.Exists(rui))
        {
            Logger.Warn($"Rui not found: {rui}");
            return;
        }

        // FindByPath is checked first so a toolbar file that is already open is not opened a
        // second time; when it is found, nothing more is done.
        var tb = RhinoApp.ToolbarFiles.FindByPath(rui);
        if (tb == null)
        {
            tb = RhinoApp.ToolbarFiles.Open(rui);
            if (tb == null)
            {
                Logger.Warn($"Failed to open toolbar: {rui}");
                return;
            }
            else
            {
                // Reached only when the file was newly opened here.
                Logger.Info($"Toolbar found: {tb.Path}", false);
            }
        }
    }

    protected override void OnShutdown()
    {
        // Mirrors the subscription made in OnLoad.
        RhinoDoc.CloseDocument -= OnDocumentClose;
        // Disposing the provider disposes the IDisposable services it created; null-conditional
        // because the container may never have been built if OnLoad failed.
        Services?.Dispose();
        Services = null;
        // Runs after container disposal, so anything logged during disposal happens before the
        // logger shuts down.
        LoggerService.Shutdown();
        base.OnShutdown();
    }

    public void OnDocumentClose(object? sender, DocumentEventArgs e)
    {
        // Document may be null; the null-conditional operators then print empty values instead of
        // throwing.
        Logger.Debug($"OnDocumentClose — doc serial={e.Document?.RuntimeSerialNumber} (\"{e.Document?.Name}\")");

        // Passes the document as received, even when it is null, to release its per-document view
        // model state.
        DocumentViewModelStore.DisposeDocument(e.Document);
    }
    private void ConfigureServicesProvider()
    {
        var services = new ServiceCollection();
        ConfigureServices(services);
        // Uses default options, so registrations are built lazily on first request; apart from
        // UiExceptionHandler, which OnLoad resolves, missing dependencies surface only when a
        // service is first used.
        Services = services.BuildServiceProvider();
    }
    private static void ConfigureServices(IServiceCollection services)
    {
        // Config
        services.AddSingleton(LashingReportConfigProvider.Get());
        services.AddSingleton(CraneConfigProvider.Get());
        // Services | NorvoDex.Core
        services.AddSingleton<ILashingReportCalculator>(provider =>
            LashingReportCalculatorFactory.Create(provider.GetRequiredService<LashingReportConfig>()));
        services.AddSingleton<IPackingListPreviewReader, PackingListPreviewReaderService>();
        services.AddSingleton<IProjectFilePathBuilder, ProjectFilePathBuilder>();
        // Services | NorvoDex.Rhino
        services.AddSingleton<ICargoBuilderService, CargoBuilderService>();
        services.AddSingleton<ICargoLabelService, CargoLabelService>();
        services.AddSingleton<ICoverService, CoverService>();
        services.AddSingleton<ICargoImportService, CargoImportService>();
        services.AddSingleton<ICargoService, CargoService>();
        services.AddSingleton<ICargoLiftingPointService, CargoLiftingPointService>();
        services.AddSingleton<ISpreaderLiftingPointService, SpreaderLiftingPointService>();
        services.AddSingleton<ILashingCargoInfoService, LashingCargoInfoService>();
        services.AddSingleton<ICargoTransformationService, CargoTransformationService>();
        services.AddSingleton<IAutoGravityService, AutoGravityService>();
        services.AddSingleton<IClippingPlaneService, ClippingPlaneService>();
        services.AddSingleton<IDeckHeightResolver, DeckHeightResolver>();
        services.AddSingleton<IDeckNavigationService, DeckNavigationService>();
        services.AddSingleton<ISideViewInteractionService, SideViewInteractionService>();

        services.AddSingleton<IAutoClippingService, AutoClippingService>();
        services.AddSingleton<ICargoSortService, CargoSortService>();
        services.AddSingleton<ICargoLashingLayoutService, CargoLashingLayoutService>();
        services.AddSingleton<ICargoLayerVisibilityService, CargoLayerVisibilityService>();
        services.AddSingleton<IDocumentLayerVisibilityService, DocumentLayerVisibilityService>();
        services.AddSingleton<ILashingInputVersionService, LashingInputVersionService>();
        services.AddSingleton<IRhinoScriptRunner, RhinoScriptRunner>();
        services.AddSingleton<IStandardLashingService, StandardLashingService>();
        services.AddSingleton<ITowerLashingService, TowerLashingService>();
        services.AddSingleton<ILoadCargoService, LoadCargoService>();
        //Crane
        services.AddSingleton<ICraneInfoService, CraneInfoService>();
        services.AddSingleton<ICraneValidationService, CraneValidationService>();
        services.AddSingleton<ICraneRiggingService, CraneRiggingService>();
        services.AddSingleton<ICraneRiggingUpdateService, CraneRiggingUpdateService>();
        // Fully qualified names select the CraneMotion namespace types.
        services.AddSingleton<NorvoDex.Core.Service.CraneMotion.ISingleCraneMotionSolver,
                              NorvoDex.Core.Service.CraneMotion.SingleCraneMotionSolver>();
        services.AddSingleton<NorvoDex.Core.Service.CraneMotion.ITandemCraneMotionSolver,
                              NorvoDex.Core.Service.CraneMotion.TandemCraneMotionSolver>();
        services.AddSingleton<NorvoDex.Core.Service.CraneMotion.ITandemCargoAngleSolver,
                              NorvoDex.Core.Service.CraneMotion.TandemCargoAngleSolver>();
        services.AddSingleton<ICraneOperationService, CraneOperationService>();
        services.AddSingleton<ICraneRiggingBuilderService, CraneRiggingBuilderService>();
        services.AddSingleton<ICraneViewportInteractionService, CraneViewportInteractionService>();
        //Extension Services
        services.AddSingleton<IProjectSettingService, ProjectSettingService>();
        services.AddSingleton<IDocLayoutService, DocLayoutService>();
        services.AddSingleton<ILayoutPrintJobValidator, LayoutPrintJobValidator>();
        services.AddSingleton<ILayoutPrintService, LayoutPrintService>();
        services.AddSingleton<ILayerService, LayerService>();
        services.AddSingleton<ILayoutPrintWorkflowService, LayoutPrintWorkflowService>();
        services.AddSingleton<IDocumentService, DocumentService>();
        services.AddSingleton<ISelectionService, SelectionService>();
        // Services | NorvoDex.Plugin.Services
        services.AddSingleton<IStabilityService, StabilityService>();
        services.AddSingleton<IHydrostaticService, HydrostaticService>();
        services.AddSingleton<IHydrostaticRunnerService, HydrostaticRunnerService>();
        services.AddSingleton<ILoadingManualService, LoadingManualService>();
        // The implementation comes from Core's VisibilityLine namespace, while the service that
        // uses it is registered next.
        services.AddSingleton<IVisibilityLineCalculator,
            NorvoDex.Core.Service.VisibilityLine.VisibilityLineCalculator>();
        services.AddSingleton<IVisibilityLineService, VisibilityLineService>();
        services.AddSingleton<IUserNotificationService, UserNotificationService>();
        services.AddSingleton<IUserSettingsService, UserSettingsService>();
        services.AddSingleton<IProjectDirectoryPicker, ProjectDirectoryPicker>();
        services.AddSingleton<IProjectCreationService, ProjectCreationService>();
        services.AddSingleton<IGrasshopperPlayerService, GrasshopperPlayerService>();
        // Registered by concrete type because OnLoad resolves it by class, not through an
        // interface.
        services.AddSingleton<UiExceptionHandler>();
        services.AddSingleton<IRhinoAppService, RhinoAppService>();
        services.AddSingleton<IUiDispatcherService, UiDispatcherService>();
        services.AddSingleton<IFilePicker, FilePicker>();
        services.AddSingleton<IFileLauncher, FileLauncher>();
        // Both names resolve through the aliases at the top of the file to the
        // NorvoDex.Plugin.Services versions.
        services.AddSingleton<IClientService, ClientService>();
        services.AddSingleton<IDialogService, NorvoDex.Plugin.Services.DialogService>();
        // Scoped, so services and view models resolved in the same scope share one
        // DocumentContext.
        services.AddScoped<DocumentContext>();
        // Services | Managers
        services.AddScoped<IDataProvider, DataProvider>();
        services.AddScoped<INavigationService, NavigationService>();
        // ViewModels
        services.AddScoped<CargoSummaryViewModel>();
        services.AddScoped<CargoListViewModel>();
        services.AddScoped<CoversViewModel>();
        services.AddScoped<SettingViewModel>();
        services.AddScoped<SettingsLayerManagementViewModel>();
        services.AddScoped<LashingReportViewModel>();
        services.AddScoped<CraneRiggingViewModel>();
        services.AddScoped<CraneModuleViewModel>();
        services.AddScoped<MenuBarViewModel>();
        services.AddScoped<StatusBarViewModel>();
        // MainViewModel is scoped like the other view models, so within one scope it receives the
        // same instances they do.
        services.AddScoped<MainViewModel>();
    }
}
