/*
 * Contract for switching the main window's page, with the current page exposed as a
 * change-notifying property.
 */
using System.ComponentModel;
using System.Windows;

namespace NorvoDex.Plugin.Services.Abstraction;

/// <summary>
/// 主窗口页面导航服务。
/// </summary>
public interface INavigationService : INotifyPropertyChanged
{
    object? Current { get; }

    void Navigate<TView>()
        where TView : FrameworkElement, new();

    /// <summary>
    /// Overload that pairs a view with a view model supplied by the caller.
    /// </summary>
    void Navigate<TView, TViewModel>(TViewModel viewModel)
        where TView : FrameworkElement, new();
}
