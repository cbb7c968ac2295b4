using System;
using System.Linq;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.DocObjects;

namespace NorvoDex.Rhino.Service.CraneRigging
{
    /// <summary>
    /// Resolves cargo geometry and deck levels for a selected cargo before
    /// crane motion is planned.
    /// </summary>
    internal static class CargoRiggingUpdateHelper
    {
        /// <summary>
        /// Resolves the selected cargo, the bottom of its bounding box and the
        /// highest vessel deck, which is used as the hatch level.
        /// </summary>
        public static bool TryResolveCargoAndHatchLevel(
            RhinoDoc doc,
            Guid cargoId,
            out InstanceObject? cargo,
            out double cargoBottomZ,
            out double hatchLevelZ,
            out string error)
        {
            cargo = null;
            cargoBottomZ = 0.0;
            hatchLevelZ = 0.0;
            error = string.Empty;

            // Every out value is reset first, so on a false return callers see null, zero and an
            // error message.
            if (doc == null || cargoId == Guid.Empty)
            {
                error = "Invalid input to resolve cargo height.";
                return false;
            }

            cargo = doc.Objects.FindId(cargoId) as InstanceObject;
            if (cargo == null || cargo.IsDeleted)
            {
                error = "Selected cargo is no longer available.";
                return false;
            }

            var cargoBox = cargo.GetWorldBoundingBox();
            if (!cargoBox.IsValid)
            {
                error = "Could not determine the selected cargo bounding box.";
                return false;
            }

            cargoBottomZ = cargoBox.Min.Z;

            var vesselDecks = DocumentUtils.GetVesselDecks(doc).ToList();
            // With no vessel decks the hatch level falls back to Z = 0.
            hatchLevelZ = vesselDecks.Count > 0 ? vesselDecks.Max() : 0.0;
            return true;
        }
    }
}
