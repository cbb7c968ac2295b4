/*
 * Main view code-behind; it only loads its XAML-defined components.
 */
using System.Windows.Controls;

namespace NorvoDex.Plugin.UI.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
    }
}
