/*
 * Turns geometry and cargo data into Rhino object attributes. BuildDefinitionAttributes returns
 * one attribute set for each geometry item, in input order. Each set's name and layer are chosen
 * by the item's type, and user strings on the item can override both. ApplyCargoInstanceAttributes
 * writes cargo and dimension values as user text onto an existing attribute set, with numbers in
 * invariant culture. If any required input is missing it changes nothing. The Brep, Curve and
 * Hatch cases match the kinds of item that BoxGeometryBuilder.Build returns.
 */
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto;
using NorvoDex.Core.Dto.CargoDto;
using NorvoDex.Core.Utils;
using Rhino.DocObjects;
using System.Globalization;
using Rhino;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Utils.CargoUtils
{
    public static class CargoAttributesUtils
    {
        /// <summary>
        /// These keys are read from the user strings of each geometry item. A non-blank name
        /// override is trimmed and replaces the type-based name. A layer override is used only when
        /// it parses as an integer of zero or more.
        /// </summary>
        public const string GeometryNameOverrideKey = "Ellarix.Geometry.NameOverride";
        public const string GeometryLayerOverrideKey = "Ellarix.Geometry.LayerIndexOverride";

        public static IEnumerable<ObjectAttributes> BuildDefinitionAttributes(IEnumerable<GeometryBase> geometry, int layerIndex,
            int? boxLayerIndex = null, int? hatchLayerIndex = null)
        {
            if (geometry == null)
            {
                Logger.Error("Build cargo definition attributes with null geometry!");
                throw new ArgumentNullException(nameof(geometry));
            }

            // The list is presized from Count only when the sequence is an ICollection. Other
            // enumerables start at capacity 0 rather than being enumerated twice.
            var result = new List<ObjectAttributes>((geometry as ICollection<GeometryBase>)?.Count ?? 0);
            foreach (var geom in geometry)
            {
                var attr = new ObjectAttributes();
                // Layer precedence is: valid layer override string, then the type-specific index,
                // then layerIndex. Example: with layerIndex 3, hatchLayerIndex 5 and a hatch whose
                // override is "7", the layer is 7. With an override of "-1" it falls back to 5.
                var resolvedLayerIndex = layerIndex;
                switch (geom)
                {
                    case Brep:
                        attr.Name = "box edge";
                        attr.ColorSource = ObjectColorSource.ColorFromParent;
                        // A null or negative boxLayerIndex leaves the Brep on layerIndex.
                        if (boxLayerIndex.HasValue && boxLayerIndex.Value >= 0)
                            resolvedLayerIndex = boxLayerIndex.Value;

                        break;
                    // Curves keep the default colour source and always use layerIndex unless
                    // overridden. A non-blank TowerLeanAngleRad user string is copied from the
                    // geometry onto the attributes.
                    case global::Rhino.Geometry.Curve:
                    {
                        attr.Name = "box edge";
                        var leanAngle = geom.GetUserString("TowerLeanAngleRad");
                        if (!string.IsNullOrWhiteSpace(leanAngle))
                            attr.SetUserString("TowerLeanAngleRad", leanAngle);
                        break;
                    }
                    case Hatch:
                        attr.Name = "box hatch";
                        attr.ColorSource = ObjectColorSource.ColorFromParent;
                        attr.PlotColorSource = ObjectPlotColorSource.PlotColorFromObject;
                        // A null or negative hatchLayerIndex leaves the hatch on layerIndex.
                        if (hatchLayerIndex.HasValue && hatchLayerIndex.Value >= 0)
                            resolvedLayerIndex = hatchLayerIndex.Value;

                        break;
                }

                var overrideName = geom.GetUserString(GeometryNameOverrideKey);
                if (!string.IsNullOrWhiteSpace(overrideName))
                    attr.Name = overrideName.Trim();

                var layerOverride = geom.GetUserString(GeometryLayerOverrideKey);
                if (!string.IsNullOrWhiteSpace(layerOverride) &&
                    layerOverride.TryParseIntInvariant(out var parsedLayerIndex) &&
                    parsedLayerIndex >= 0)
                {
                    resolvedLayerIndex = parsedLayerIndex;
                }

                // If every candidate index is negative, for example layerIndex -1 with no
                // overrides, LayerIndex keeps the ObjectAttributes default.
                if (resolvedLayerIndex >= 0)
                    attr.LayerIndex = resolvedLayerIndex;
                result.Add(attr);
            }

            return result;
        }

        /// <summary>
        /// This is all-or-nothing: any null object, blank text field, missing weight, dimension or
        /// COG, or null layerIndex logs a warning and returns with the attributes untouched.
        /// CargoType and the tower fields are not part of this check.
        /// </summary>
        public static void ApplyCargoInstanceAttributes(ObjectAttributes? attributes, CargoCreateUpdateDto? cargoDto, CargoInstanceDimensions dimensions, int? layerIndex)
        {
            if (attributes == null || cargoDto == null || dimensions == null ||
                string.IsNullOrWhiteSpace(cargoDto.Items) ||
                string.IsNullOrWhiteSpace(cargoDto.PortOfLoading) ||
                string.IsNullOrWhiteSpace(cargoDto.PortOfDestination) ||
                string.IsNullOrWhiteSpace(cargoDto.Reference) ||
                string.IsNullOrWhiteSpace(cargoDto.Stackable) ||
                string.IsNullOrWhiteSpace(cargoDto.DeckOption) ||
                cargoDto.Weight == null ||
                dimensions.Length == null ||
                dimensions.Width == null ||
                dimensions.Height == null ||
                cargoDto.LocalCog == null ||
                layerIndex == null)
            {
                Logger.Warn("ApplyCargoInstanceAttributes with null value!");
                return;
            }

            // Area and volume use the same units as the dimensions and are written with two
            // decimals. Example: 2000 × 1000 × 500 gives Area "2000000.00" and Volume
            // "1000000000.00". Length, Width, Height and Weight are written unrounded.
            var area = dimensions.Length.Value * dimensions.Width.Value;
            var volume = area * dimensions.Height.Value;
            attributes.SetUserString("Items", cargoDto.Items.Trim());
            attributes.SetUserString("POL", cargoDto.PortOfLoading.Trim());
            attributes.SetUserString("POD", cargoDto.PortOfDestination.Trim());
            attributes.SetUserString("Ref", cargoDto.Reference.Trim());
            attributes.SetUserString("Stackable", cargoDto.Stackable.Trim());
            attributes.SetUserString("Deckoption", cargoDto.DeckOption.Trim());
            attributes.SetUserString("Weight", cargoDto.Weight.Value.ToString(CultureInfo.InvariantCulture));
            attributes.SetUserString("Length", dimensions.Length.Value.ToString(CultureInfo.InvariantCulture));
            attributes.SetUserString("Width", dimensions.Width.Value.ToString(CultureInfo.InvariantCulture));
            attributes.SetUserString("Height", dimensions.Height.Value.ToString(CultureInfo.InvariantCulture));
            attributes.SetUserString("Area", area.ToString("0.00", CultureInfo.InvariantCulture));
            attributes.SetUserString("Volume", volume.ToString("0.00", CultureInfo.InvariantCulture));
            attributes.SetUserString("Cog", FormatPoint(cargoDto.LocalCog.Value));
            attributes.SetUserString("CargoType", cargoDto.CargoType.ToString());
            // Only tower sections get the extra keys, and each one is written only when its value
            // is present.
            if (cargoDto.CargoType == CargoType.TowerSection)
            {
                if (cargoDto.OriginalLocalCog != null)
                    attributes.SetUserString("OriginalCog", FormatPoint(cargoDto.OriginalLocalCog.Value));
                if (cargoDto.TowerOdSmall != null)
                    attributes.SetUserString("OdSmall", cargoDto.TowerOdSmall.Value.ToString(CultureInfo.InvariantCulture));

                if (cargoDto.TowerOdLarge != null)
                    attributes.SetUserString("OdLarge", cargoDto.TowerOdLarge.Value.ToString(CultureInfo.InvariantCulture));

                if (cargoDto.TowerAddToLengthEachSide != null)
                    attributes.SetUserString("AddToLengthEachSide", cargoDto.TowerAddToLengthEachSide.Value.ToString(CultureInfo.InvariantCulture));

                if (cargoDto.TowerFrameHeight != null)
                    attributes.SetUserString("FrameHeight", cargoDto.TowerFrameHeight.Value.ToString(CultureInfo.InvariantCulture));

                if (cargoDto.TowerFrameWidth != null)
                    attributes.SetUserString("FrameWidth", cargoDto.TowerFrameWidth.Value.ToString(CultureInfo.InvariantCulture));


            }
            // The instance is placed in model space with no viewport. A negative layerIndex leaves
            // the layer as it was.
            attributes.Space = ActiveSpace.ModelSpace;
            attributes.ViewportId = Guid.Empty;
            // ReSharper disable once PossibleInvalidOperationException
            if (layerIndex.Value >= 0)
                attributes.LayerIndex = layerIndex.Value;
        }

        /// <summary>
        /// Formats the point as comma-separated coordinates with six decimals. Invariant culture
        /// keeps '.' as the decimal mark, so (1.5, 0, -2) becomes "1.500000,0.000000,-2.000000".
        /// </summary>
        private static string FormatPoint(Point3d point)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:0.000000},{1:0.000000},{2:0.000000}", point.X, point.Y, point.Z);
        }
    }
}
