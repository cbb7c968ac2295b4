/*
 * Cargo summary view code-behind that only loads its XAML layout.
 */
using NorvoDex.Plugin.UI.ViewModels;

using System.Windows.Controls;

namespace NorvoDex.Plugin.UI.Views;

public partial class CargoSummaryView : UserControl
{
	public CargoSummaryView()
	{
		InitializeComponent();
	}
}
