/*
 * WPF window whose code-behind only loads its XAML layout.
 */
using System.Windows;

namespace NorvoDex.Plugin.UI.Views;

public partial class CargoConfigurationView : Window
{
    public CargoConfigurationView()
    {
        InitializeComponent();
    }
}
