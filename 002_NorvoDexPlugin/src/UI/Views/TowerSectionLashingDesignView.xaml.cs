/*
 * Window that loads its XAML, then hands the supplied view model to its bindings as DataContext.
 */
using System.Windows;
using NorvoDex.Plugin.UI.ViewModels;

namespace NorvoDex.Plugin.UI.Views;

public partial class TowerSectionLashingDesignView : Window
{
    public TowerSectionLashingDesignView(TowerSectionLashingDesignViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
