/*
 * Window whose constructor loads its XAML and then sets the given view model as DataContext for
 * bindings.
 */
using System.Windows;
using NorvoDex.Plugin.UI.ViewModels;

namespace NorvoDex.Plugin.UI.Views;

public partial class StandardCargoLashingDesignView : Window
{
    public StandardCargoLashingDesignView(StandardCargoLashingDesignViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
