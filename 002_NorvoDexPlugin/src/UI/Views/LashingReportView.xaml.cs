/*
 * Lashing report view code-behind that only initializes its XAML layout.
 */
using System.Windows.Controls;

namespace NorvoDex.Plugin.UI.Views;

public partial class LashingReportView : UserControl
{
    public LashingReportView()
    {
        InitializeComponent();
    }
}
