using NorvoDex.Core.Models;
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Plugin.UI.Views;
using Eto.Forms;

namespace NorvoDex.Plugin.UI.ViewModels;

/// <summary>
/// Shell view model for the main window; it owns no state of its own beyond the three injected
/// parts and the first navigation.
/// </summary>
public class MainViewModel : ModelBase
{
    /// <summary>
    /// Navigation service responsible for switching content shown in the main view.
    /// </summary>
    public INavigationService Navigation
    {
        get;
    }

    /// <summary>
    /// Provides commands and actions for the menu bar.
    /// </summary>
    public MenuBarViewModel Menu { get; }

    /// <summary>
    /// View model providing status information for the status bar.
    /// </summary>
    public StatusBarViewModel Status { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="MainViewModel"/> class.
    /// </summary>
    /// <param name="navigation">Navigation service for switching between views.</param>
    /// <param name="menu">Main menu view model containing commands used for navigation and actions.</param>
    /// <param name="status">Status bar view model providing status information.</param>
    /// <param name="cargoListViewModel">View model for CargoListView.</param>
    public MainViewModel(INavigationService navigation, MenuBarViewModel menu, StatusBarViewModel status, CargoListViewModel cargoListViewModel)
    {
        Navigation = navigation;
        Menu = menu;
        Status = status;

        // Navigating in the constructor makes the cargo list the first content shown; the same
        // instance is injected into the menu, so returning to it later keeps its state.
        Navigation.Navigate<CargoListView, CargoListViewModel>(cargoListViewModel);
    }
}
