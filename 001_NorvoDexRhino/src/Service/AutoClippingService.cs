/*
 * Listens for heights picked in the side view and, while enabled, clips the top view (and the 3D
 * view if requested) at that height. It then resolves a deck height, moves the construction plane
 * and unload cargo to it, and redraws. The constructor subscribes to the pick event, but IsEnabled
 * starts false, so picks do nothing until Configure(true, …) is called. Dispose detaches the
 * handler and turns side-view interaction off, after which Configure throws.
 */
using System;
using NorvoDex.Core.Service.Abstraction;
using NorvoDex.Rhino.Service.Abstraction;
using Rhino;

namespace NorvoDex.Rhino.Service
{
    // Auto clipping service
    public sealed class AutoClippingService : IAutoClippingService, IDisposable
    {
        // Initializes a new instance of the AutoClippingService
        public AutoClippingService(
            ISideViewInteractionService sideViewInteractionService,
            IClippingPlaneService clippingPlaneService,
            IDeckNavigationService deckNavigationService,
            IDeckHeightResolver deckHeightResolver,
            ICargoTransformationService cargoTransformationService,
            IDocumentService documentService)
        {
            _sideViewInteractionService = sideViewInteractionService ?? throw new ArgumentNullException(nameof(sideViewInteractionService));
            _clippingPlaneService = clippingPlaneService ?? throw new ArgumentNullException(nameof(clippingPlaneService));
            _deckNavigationService = deckNavigationService ?? throw new ArgumentNullException(nameof(deckNavigationService));
            _deckHeightResolver = deckHeightResolver ?? throw new ArgumentNullException(nameof(deckHeightResolver));
            _cargoTransformationService = cargoTransformationService ?? throw new ArgumentNullException(nameof(cargoTransformationService));
            _documentService = documentService ?? throw new ArgumentNullException(nameof(documentService));

            // The subscription is made here, so picks can arrive before Configure; OnHeightPicked
            // drops them until IsEnabled is true. Dispose is the only place that removes it.
            _sideViewInteractionService.HeightPicked += OnHeightPicked;
        }

        // Determines whether the service is currently enabled.
        public bool IsEnabled { get; private set; }

        // Applies clipping to 3D view in addition to top view.
        public bool Clip3DView { get; private set; }

        // Configures the clipping behaviour
        public void Configure(bool enabled, bool clip3DView)
        {
            // After Dispose the handler is detached, so re-enabling side-view interaction here
            // would start picks that nothing handles.
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(AutoClippingService));
            }

            _sideViewInteractionService.SetEnabled(enabled);

            Clip3DView = clip3DView;
            IsEnabled = enabled;
        }

        // Handles height picked events from the side view
        private void OnHeightPicked(object sender, SideViewHeightPickedEventArgs args)
        {
            // Covers picks that arrive after Dispose or while disabled, including those raised
            // before the first Configure call.
            if (_disposed || !IsEnabled)
            {
                return;
            }

            var doc = args.Document;

            _clippingPlaneService.ClipTopView(doc, args.Height);

            if (Clip3DView)
            {
                _clippingPlaneService.Clip3DView(doc, args.Height);
            }

            // The resolver picks a deck from the document's deck heights using the picked height;
            // a null result means no deck matched.
            var deckHeight = _deckHeightResolver.Resolve(_deckNavigationService.GetDeckHeights(doc), args.Height);

            if (deckHeight.HasValue)
            {
                // A resolved height of exactly zero is handled like no result: the construction
                // plane and cargo are left where they are.
                if (deckHeight.Value != 0)
                {
                    _deckNavigationService.SetConstructionPlaneHeight(doc, deckHeight.Value);
                    _cargoTransformationService.MoveUnloadCargo(doc, deckHeight.Value);
                }
            }

            // Redraw runs for every enabled pick, even when no deck height was applied, so the new
            // clipping shows.
            _documentService.Redraw(doc);
        }

        // Releases resources and restores default state
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // The flags are set before detaching, so any later call into OnHeightPicked returns at
            // its guard, and a second Dispose returns early.
            _disposed = true;
            IsEnabled = false;

            _sideViewInteractionService.HeightPicked -= OnHeightPicked;
            _sideViewInteractionService.SetEnabled(false);
        }

        private readonly ISideViewInteractionService _sideViewInteractionService;
        private readonly IClippingPlaneService _clippingPlaneService;
        private readonly IDeckNavigationService _deckNavigationService;
        private readonly IDeckHeightResolver _deckHeightResolver;
        private readonly ICargoTransformationService _cargoTransformationService;
        private readonly IDocumentService _documentService;
        private bool _disposed;
    }
}
