/*
 * Settings container whose content comes entirely from its markup.
 */
using System.Windows.Controls;

namespace NorvoDex.Plugin.UI.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
