/*
 * Holds the view currently shown by a content host and raises PropertyChanged each time navigation
 * replaces it.
 */
using NorvoDex.Plugin.Services.Abstraction;
using System.Windows;

namespace NorvoDex.Plugin.Services;

public class NavigationService : INavigationService, System.ComponentModel.INotifyPropertyChanged
{
    private object _current;

    public object Current
    {
        get => _current;
        // Every assignment raises the notification, even when the same object is assigned again.
        private set
        {
            _current = value;
            PropertyChanged?.Invoke(this, new(nameof(Current)));
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public void Navigate<TView>()
        where TView : FrameworkElement, new()
    {
        Current = new TView();
    }

    /// <summary>
    /// A new view is created on every call, and the supplied view model becomes its DataContext.
    /// </summary>
    public void Navigate<TView, TViewModel>(TViewModel viewModel)
        where TView : FrameworkElement, new()
    {
        var view = new TView { DataContext = viewModel };
        Current = view;
    }
}
