/*
 * Reads a Rhino document's vessel deck heights and moves the Top and Front construction planes to
 * a chosen deck height, logging the choice.
 */
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using System.Collections.Generic;
using System.Linq;

namespace NorvoDex.Rhino.Service
{
    public sealed class DeckNavigationService : IDeckNavigationService
    {
        /// <summary>
        /// ToArray turns the deck sequence into a fixed snapshot that callers can index and count.
        /// </summary>
        public IReadOnlyList<double> GetDeckHeights(global::Rhino.RhinoDoc doc)
            => DocumentUtils.GetVesselDecks(doc).ToArray();

        public void SetConstructionPlaneHeight(global::Rhino.RhinoDoc doc, double height)
        {
            DocumentUtils.UpdateConstructionPlane(doc, "Top", height);
            DocumentUtils.UpdateConstructionPlane(doc, "Front", height);
            Logger.Info($"Target deck selected {height}");
        }
        
    }
}
