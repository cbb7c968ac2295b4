/*
 * Home view code-behind; it only builds the XAML-declared UI.
 */
using System.Windows.Controls;

namespace NorvoDex.Plugin.UI.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }
}
