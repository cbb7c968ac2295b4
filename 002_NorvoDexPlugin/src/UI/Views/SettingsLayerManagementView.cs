/*
 * Activates the bound layer-management view model while the control is loaded and deactivates it
 * on unload; a DataContext swap while loaded moves activation from the old view model to the new
 * one.
 */
using System.Windows;
using System.Windows.Controls;
using NorvoDex.Plugin.UI.ViewModels;

namespace NorvoDex.Plugin.UI.Views
{
    public partial class SettingsLayerManagementView : UserControl
    {
        /// <summary>
        /// Tracks Loaded and Unloaded so a DataContext change knows whether to pass activation on.
        /// </summary>
        private bool _isViewLoaded;

        public SettingsLayerManagementView()
        {
            InitializeComponent();

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            DataContextChanged += OnDataContextChanged;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _isViewLoaded = true;
            (DataContext as SettingsLayerManagementViewModel)?.Activate();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _isViewLoaded = false;
            (DataContext as SettingsLayerManagementViewModel)?.Deactivate();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Before loading, a new DataContext is left inactive; OnLoaded activates whichever one
            // is current.
            if (!_isViewLoaded) return;
            (e.OldValue as SettingsLayerManagementViewModel)?.Deactivate();
            (e.NewValue as SettingsLayerManagementViewModel)?.Activate();
        }
    }
}
