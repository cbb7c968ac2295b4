using System.Windows.Input;
using NorvoDex.Core.Models;
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Plugin.UI.Views;
using Eto.Forms;

namespace NorvoDex.Plugin.UI.ViewModels;

/// <summary>
/// View model for the main menu bar, exposing commands for navigating to different sections of the plugin.
/// </summary>
/// <remarks>
/// Each command requests navigation via the injected service to a view model supplied in the constructor.
/// </remarks>
public class MenuBarViewModel : ModelBase
{
    /// <summary>
    /// Every command shares this service, so the one shown view is whatever command ran last.
    /// </summary>
    private readonly INavigationService _nav;

        /// <summary>
        /// Initializes a new instance of <see cref="MenuBarViewModel"/> containing view models and command targets.
        /// </summary>
        /// <param name="nav">Navigation service used to switch the main content view.</param>
        /// <param name="cargoListViewModel">View model for <see cref="CargoListView"/>.</param>
        /// <param name="coversViewModel">View model for <see cref="CoversView"/>.</param>
        /// <param name="settingViewModel">View model for <see cref="SettingsView"/>.</param>
        /// <param name="lashingReportViewModel">View model for <see cref="LashingReportView"/>.</param>
        /// <param name="craneModuleViewModel">View model for <see cref="CraneModuleView"/>.</param>
        public MenuBarViewModel(INavigationService nav, CargoListViewModel cargoListViewModel, CoversViewModel coversViewModel, SettingViewModel settingViewModel, LashingReportViewModel lashingReportViewModel, CraneModuleViewModel craneModuleViewModel)
    {
        _nav = nav;
        // Each lambda captures a view model instance passed in once, so navigating back and forth
        // reuses the same instance rather than building a fresh one.
        ShowCoversCommand = new RelayCommand(() =>
            {
                _nav.Navigate<CoversView, CoversViewModel>(coversViewModel);
            }
        );
        // This command lacks the Command suffix the others carry; bindings refer to it by this
        // exact name.
        ShowCargoList = new RelayCommand(() =>
        {
            _nav.Navigate<CargoListView, CargoListViewModel>(cargoListViewModel);
        });

        ShowSettingsCommand = new RelayCommand(() =>
        {
            _nav.Navigate<SettingsView, SettingViewModel>(settingViewModel);
        });

        ShowLashingCommand = new RelayCommand(() =>
        {
            _nav.Navigate<LashingReportView, LashingReportViewModel>(lashingReportViewModel);
        });

        ShowCraneOperationCommand = new RelayCommand(() =>
        {
            // No command has a can-execute check, so every menu entry stays enabled even when its
            // view is already shown.
            _nav.Navigate<CraneModuleView, CraneModuleViewModel>(craneModuleViewModel);
        });
    }

    /// <summary>
    /// Command that navigates to the covers view model.
    /// </summary>
    /// <remarks>
    /// It's a cover flow in the lashing process.
    /// </remarks>
    public ICommand ShowCoversCommand { get; }

    /// <summary>
    /// Command that navigates to the settings view model.
    /// </summary>
    public ICommand ShowSettingsCommand { get; }

    /// <summary>
    /// Command that navigates to the cargo list view model.
    /// </summary>
    public ICommand ShowCargoList { get; }

    /// <summary>
    /// Command that navigates to the lashing report view model.
    /// </summary>
    public ICommand ShowLashingCommand { get; }

    /// <summary>
    /// Gets the command used to navigate to the crane operation view.
    /// </summary>
    public ICommand ShowCraneOperationCommand { get; }
}
