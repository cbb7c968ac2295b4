/*
 * Turns a left click in the Rhino viewport named Front into a height event. A nested MouseCallback
 * forwards each mouse-up to the service, which filters the click and raises HeightPicked with the
 * document and the Z of the start of the clicked point's frustum line. The callback's Enabled flag
 * is the only on/off switch: SetEnabled sets it and Dispose clears it. Once the service is
 * disposed, IsEnabled reports false and SetEnabled throws.
 */
using System;
using System.Linq;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;

namespace NorvoDex.Rhino.Service
{
    public sealed class SideViewInteractionService : ISideViewInteractionService, IDisposable
    {
        #region Events
        public event EventHandler<SideViewHeightPickedEventArgs> HeightPicked;
        #endregion

        #region Fields
        private readonly SideViewMouseCallback _callback;
        private bool _disposed;
        #endregion

        #region Constructors
        public SideViewInteractionService()
        {
            _callback = new SideViewMouseCallback(this);
        }
        #endregion

        #region Public Methods
        public bool IsEnabled => !_disposed && _callback.Enabled;

        public void SetEnabled(bool enabled)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(SideViewInteractionService));

            _callback.Enabled = enabled;
        }
        #endregion

        #region Methods
        private void OnMouseUp(MouseCallbackEventArgs args)
        {
            // Only left-button releases count. Checking IsEnabled here also drops any event that
            // arrives after Dispose.
            if (!IsEnabled || args.MouseButton != MouseButton.Left)
                return;

            var view = args.View;
            if (view == null || !"Front".Equals(view.ActiveViewport.Name, StringComparison.OrdinalIgnoreCase))
                return;

            var doc = view.Document;
            // A click while any object is selected is ignored, so picking and editing in the Front
            // view do not also set a height.
            if (doc == null || doc.Objects.GetSelectedObjects(true, true).Any())
                return;

            // The viewport point is turned into a line through the view; if Rhino cannot build
            // that line, nothing is raised.
            if (!view.ActiveViewport.GetFrustumLine(args.ViewportPoint.X, args.ViewportPoint.Y, out Line line))
                return;
            try
            {
                // Handler exceptions are caught and logged here instead of propagating out of the
                // mouse callback.
                HeightPicked?.Invoke(this, new SideViewHeightPickedEventArgs(doc, line.From.Z));
            }
            catch (Exception ex)
            {
                Logger.Error("Could not apply Side-view height selection.", ex);
            }
        }

        public void Dispose()
        {
            // A second Dispose call returns here, so disposing twice has no further effect.
            if (_disposed)
                return;

            _disposed = true;
            _callback.Enabled = false;
            // Clearing the event drops all subscriber references held by the disposed service.
            HeightPicked = null;
        }
        #endregion

        /// <summary>
        /// Adapter that forwards each mouse-up to the owning service; besides the owner reference
        /// it holds no state.
        /// </summary>
        private sealed class SideViewMouseCallback : MouseCallback
        {
            public SideViewMouseCallback(SideViewInteractionService owner)
            {
                _owner = owner;
            }
            protected override void OnMouseUp(MouseCallbackEventArgs args)
            {
                _owner.OnMouseUp(args);
            }

            private readonly SideViewInteractionService _owner;
        }
    }
}
