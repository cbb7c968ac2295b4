/*
 * Modal multi-select window whose bindings all come from the view model passed to its constructor.
 */
using NorvoDex.Plugin.UI.ViewModels;

using System.Windows;

namespace NorvoDex.Plugin.UI.Views;

public partial class MultiSelectDialog : Window
{
    public MultiSelectDialog(MultiSelectDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
