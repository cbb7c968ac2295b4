/*
 * Rhino command br_ToggleClippingPlane that asks the user up to two toggle questions and
 * reconfigures the auto clipping service with the answers. The service's current flags are offered
 * as the defaults. The perspective question is only asked when side view clipping is enabled. The
 * resulting state is read back from the service for the log line.
 */
using NorvoDex.Plugin.Services;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.Commands;
using System;

namespace NorvoDex.Plugin.Commands
{
    public class ToggleAutoClippingPlane : Command
    {
        private readonly Lazy<IAutoClippingService> _autoClippingService = ServiceLocator.LazyGet<IAutoClippingService>();
        private readonly Lazy<ISelectionService> _selectionService = ServiceLocator.LazyGet<ISelectionService>();

        public ToggleAutoClippingPlane()
        {
            Instance = this;
        }

        public static ToggleAutoClippingPlane Instance { get; private set; }

        public override string EnglishName => "br_ToggleClippingPlane";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var autoClippingService = _autoClippingService.Value;
            var selectionService = _selectionService.Value;

            bool enableSideViewClipping = selectionService.AskToggle(
                "Enable auto clipping when clicking in the Side view?",
                autoClippingService.IsEnabled);

            // When side view clipping is turned off, the 3D setting is passed back at its current
            // value, so it is left unchanged rather than reset.
            bool enable3DClipping = enableSideViewClipping
                ? selectionService.AskToggle(
                    "Also enable Perspective View clipping?",
                    autoClippingService.Clip3DView)
                : autoClippingService.Clip3DView;

            autoClippingService.Configure(enableSideViewClipping, enable3DClipping);
            // Both values are read from the service after Configure, so the message shows the
            // state the service actually holds.
            Logger.Info(
                $"Auto clipping: {autoClippingService.IsEnabled}; " +
                $"3D clipping: {autoClippingService.Clip3DView}",
                true);

            return Result.Success;
        }
    }
}
