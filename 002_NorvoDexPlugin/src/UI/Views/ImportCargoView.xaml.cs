/*
 * Import cargo window that loads its XAML and binds to the view model handed in by its caller.
 */
using NorvoDex.Plugin.UI.ViewModels;

using System.Windows;

namespace NorvoDex.Plugin.UI.Views;

public partial class ImportCargoView : Window
{
    public ImportCargoView(ImportCargoViewModel viewModel)
    {
        InitializeComponent();
        this.DataContext = viewModel;
    }
}
