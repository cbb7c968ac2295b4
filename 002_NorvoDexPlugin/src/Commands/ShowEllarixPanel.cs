using NorvoDex.Plugin.UI.Pannels;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace NorvoDex.Plugin.Commands
{
    public class ShowEllarixPanel : Command
    {
        public override string EnglishName => "br_ShowEllarixPanel";

        /// <summary>
        /// Toggles the panel: a visible panel is closed and a hidden one is opened.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var panelType = typeof(DockPanelHost);

            // Check if the panel is already visible
            bool isVisible = Panels.IsPanelVisible(panelType);

            if (isVisible)
            {
                // Close the panel if it's already visible
                Panels.ClosePanel(panelType);
            }
            else
            {
                // Show the panel if it's not visible
                Panels.OpenPanel(panelType);
            }

            return Result.Success;
        }
    }
}
