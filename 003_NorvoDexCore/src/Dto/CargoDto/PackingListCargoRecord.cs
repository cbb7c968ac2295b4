/*
 * Turns one parsed packing-list row into a CargoCreateUpdateDto. Text is trimmed, defaults are
 * filled, and the code decides whether dimensions come from the row or from a block file. It also
 * builds the transform that places the cargo at its L/T/V position.
 * StandardCargoImportFieldMetadata lists the importable fields in order, with display names,
 * required flags and header aliases. It matches spreadsheet headers to fields by comparing only
 * letters and digits. PackingListPreviewData holds a file's raw headers and rows before mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Service.Cargo;
using NorvoDex.Core.Utils;
using Rhino.Geometry;

namespace NorvoDex.Core.Dto.CargoDto
{
    /// <summary>
    /// Normalized cargo record extracted from Excel packing lists.
    /// Column headers may vary; canonical mapping is applied during parsing.
    /// </summary>
    public sealed class PackingListCargoRecord
    {
        public string? Items { get; set; }
        public string? BlockPath { get; set; }
        public int Quantity { get; set; }
        public double Length { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Weight { get; set; }
        public double CogX { get; set; }
        public double CogY { get; set; }
        public double CogZ { get; set; }
        public string? PortOfLoading { get; set; }
        public string? PortOfDestination { get; set; }
        public string? Reference { get; set; }
        public string? Stackable { get; set; }
        public string? DeckOption { get; set; }
        /// <summary>
        /// BuildInsertionTransform reads LPosition, TPosition and VPosition as millimetres as they
        /// stand, while CogX to CogZ go through MetersToMillimeters there.
        /// </summary>
        public double LPosition { get; set; }
        public double TPosition { get; set; }
        public double VPosition { get; set; }
        public double RotationDegrees { get; set; }
        public double TowerOdSmall { get; set; }
        public double TowerOdLarge { get; set; }
        public double TowerAddToLengthEachSide { get; set; }
        public double TowerFrameHeight { get; set; }
        public double TowerFrameWidth { get; set; }

        public CargoCreateUpdateDto ToCreateDto(ColorBy colorPreference, CargoType cargoType)
        {
            // POL and POD are trimmed once and reused both for the DTO and for the fallback
            // reference.
            var pol = PortOfLoading?.Trim();
            var pod = PortOfDestination?.Trim();
            // Built even when Reference is present and used only if Reference is blank; e.g. " ABC
            // " and "XYZ" give "ABC-XYZ", and a blank port gives "N/A".
            var referenceFallback = BuildCargoReference(pol, pod);
            var hasBlockFile = !string.IsNullOrWhiteSpace(BlockPath);
            // All three dimensions must exceed the small threshold, so a zero or negative
            // dimension counts as unresolved.
            var hasResolvedDimensions = Length > 2.3283064365386963e-10 && Width > 2.3283064365386963e-10 && Height > 2.3283064365386963e-10;
            var packingListLocalCog = new Point3d(CogX, CogY, CogZ);
            // Point3d.Unset stays in place for non-tower cargo but is never used for it, since
            // LocalCog then takes the packing-list point.
            var towerSectionCog = Point3d.Unset;

            if (cargoType == CargoType.TowerSection)
            {
                // Only tower sections get a calculated COG; if the calculator fails the result is
                // Point3d.Unset, which then lands in LocalCog.
                towerSectionCog = CalculateTowerCog(packingListLocalCog);
            }

            // With a block file but unresolved dimensions, Length, Width and Height are sent as
            // null and ForceScale is false. With a block file and all dimensions resolved, the
            // row's sizes are kept and ForceScale is true. Without a block file, the row's sizes
            // pass through unchanged, zero included. A blank Stackable or DeckOption becomes "-",
            // and the five tower fields are null unless the type is TowerSection.
            return new CargoCreateUpdateDto
            {
                CargoType = cargoType,
                Items = Items?.Trim(),
                BlockSourcePath = BlockPath?.Trim(),
                PortOfLoading = pol,
                PortOfDestination = pod,
                Reference = string.IsNullOrWhiteSpace(Reference) ? referenceFallback : Reference!.Trim(),
                Stackable = string.IsNullOrWhiteSpace(Stackable) ? "-" : Stackable!.Trim(),
                DeckOption = string.IsNullOrWhiteSpace(DeckOption) ? "-" : DeckOption!.Trim(),
                Weight = Weight,
                Length = hasBlockFile && !hasResolvedDimensions ? null : Length,
                Width = hasBlockFile && !hasResolvedDimensions ? null : Width,
                Height = hasBlockFile && !hasResolvedDimensions ? null : Height,
                LocalCog = cargoType == CargoType.TowerSection
                    ? towerSectionCog
                    : packingListLocalCog,
                OriginalLocalCog = packingListLocalCog,
                ColorPreference = colorPreference,
                TowerOdSmall = cargoType == CargoType.TowerSection ? TowerOdSmall : null,
                TowerOdLarge = cargoType == CargoType.TowerSection ? TowerOdLarge : null,
                TowerAddToLengthEachSide = cargoType == CargoType.TowerSection ? TowerAddToLengthEachSide : null,
                TowerFrameHeight = cargoType == CargoType.TowerSection ? TowerFrameHeight : null,
                TowerFrameWidth = cargoType == CargoType.TowerSection ? TowerFrameWidth : null,
                ForceScale = hasBlockFile && hasResolvedDimensions
            };
        }

        /// <summary>
        /// Builds the transform, in millimetres, that moves the cargo's COG onto its L/T/V position
        /// and then turns the cargo about the vertical axis through that position.
        /// </summary>
        public Transform BuildInsertionTransform(Point3d? localCog = null)
        {
            var positionMm = new Point3d(LPosition, TPosition, VPosition);
            // An exact zero position is taken as not placed and yields the identity, so neither
            // translation nor rotation is applied, even when RotationDegrees is set.
            if (positionMm.Equals(Point3d.Origin))
            {
                return Transform.Identity;
            }

            // A caller-supplied COG, such as a calculated tower COG, overrides the row's CogX,
            // CogY and CogZ.
            var cogM = localCog ?? new Point3d(CogX, CogY, CogZ);
            var cogMm = new Point3d(
                MathUtils.MetersToMillimeters(cogM.X),
                MathUtils.MetersToMillimeters(cogM.Y),
                MathUtils.MetersToMillimeters(cogM.Z));
            // Translating by position minus COG maps the COG point exactly onto the position; e.g.
            // a position of (5000, 0, 0) and a COG at (1000, 0, 0) mm give a shift of (4000, 0,
            // 0).
            var translationMm = Transform.Translation(positionMm - cogMm);
            // A rotation within the small threshold of zero counts as none, and the pure
            // translation is returned.
            if (Math.Abs(RotationDegrees) <= 2.3283064365386963e-10)
            {
                return translationMm;
            }

            // The pivot is the target position and the product applies the translation first, so
            // the COG stays at the position after rotating.
            var rotation = Transform.Rotation(MathUtils.AngleToRadians(RotationDegrees), Vector3d.ZAxis, positionMm);
            return rotation * translationMm;
        }

        private Point3d CalculateTowerCog(Point3d packingListLocalCog)
        {
            // The out value is used only when TryCalculateDefinitionCog returns true; otherwise
            // Point3d.Unset is returned.
            return TowerSectionCogCalculator.TryCalculateDefinitionCog(
                packingListLocalCog,
                Length,
                TowerOdSmall,
                TowerOdLarge,
                TowerAddToLengthEachSide,
                TowerFrameHeight,
                out var calculatedCog)
                    ? calculatedCog
                    : Point3d.Unset;
        }

        private static string BuildCargoReference(string? pol, string? pod)
        {
            // Both ports must be non-blank, or the reference is "N/A".
            return !string.IsNullOrWhiteSpace(pol) && !string.IsNullOrWhiteSpace(pod)
                ? $"{pol}-{pod}"
                : "N/A";
        }
    }

    /// <summary>
    /// Holds the file path plus the raw header strings and row cell arrays as read, before any
    /// header-to-field mapping.
    /// </summary>
    public sealed class PackingListPreviewData
    {
        public string? FilePath { get; set; }
        public IReadOnlyList<string> Headers { get; set; }
        public IReadOnlyList<string[]> Rows { get; set; }
    }

    public static class StandardCargoImportFieldMetadata
    {
        private static readonly StandardCargoImportField[] OrderedFields =
        {
            StandardCargoImportField.Items,
            StandardCargoImportField.BlockPath,
            StandardCargoImportField.Quantity,
            StandardCargoImportField.Length,
            StandardCargoImportField.Width,
            StandardCargoImportField.Height,
            StandardCargoImportField.Weight,
            StandardCargoImportField.CogX,
            StandardCargoImportField.CogY,
            StandardCargoImportField.CogZ,
            StandardCargoImportField.PortOfLoading,
            StandardCargoImportField.PortOfDestination,
            StandardCargoImportField.Reference,
            StandardCargoImportField.Stackable,
            StandardCargoImportField.DeckOption,
            StandardCargoImportField.Notes,
            StandardCargoImportField.LPosition,
            StandardCargoImportField.TPosition,
            StandardCargoImportField.VPosition,
            StandardCargoImportField.Rotation,
            StandardCargoImportField.TowerOdSmall,
            StandardCargoImportField.TowerOdLarge,
            StandardCargoImportField.TowerAddToLengthEachSide,
            StandardCargoImportField.TowerFrameHeight,
            StandardCargoImportField.TowerFrameWidth
        };

        /// <summary>
        /// Labels used to show each field; Length, Width and Height are labelled in metres and
        /// Weight in tonnes.
        /// </summary>
        private static readonly Dictionary<StandardCargoImportField, string> DisplayNames = new()
        {
            [StandardCargoImportField.Items] = "Items",
            [StandardCargoImportField.BlockPath] = "BlockPath",
            [StandardCargoImportField.Quantity] = "Quantity",
            [StandardCargoImportField.Length] = "Length (m)",
            [StandardCargoImportField.Width] = "Width (m)",
            [StandardCargoImportField.Height] = "Height (m)",
            [StandardCargoImportField.Weight] = "Weight (t)",
            [StandardCargoImportField.CogX] = "Cog X",
            [StandardCargoImportField.CogY] = "Cog Y",
            [StandardCargoImportField.CogZ] = "Cog Z",
            [StandardCargoImportField.PortOfLoading] = "POL",
            [StandardCargoImportField.PortOfDestination] = "POD",
            [StandardCargoImportField.Reference] = "Reference",
            [StandardCargoImportField.Stackable] = "Stackable",
            [StandardCargoImportField.DeckOption] = "Deck option",
            [StandardCargoImportField.Notes] = "Notes",
            [StandardCargoImportField.LPosition] = "L position",
            [StandardCargoImportField.TPosition] = "T position",
            [StandardCargoImportField.VPosition] = "V position",
            [StandardCargoImportField.Rotation] = "Rotation",
            [StandardCargoImportField.TowerOdSmall] = "OD small",
            [StandardCargoImportField.TowerOdLarge] = "OD large",
            [StandardCargoImportField.TowerAddToLengthEachSide] = "Add to L each side",
            [StandardCargoImportField.TowerFrameHeight] = "H of the frames",
            [StandardCargoImportField.TowerFrameWidth] = "W of the frames"
        };

        /// <summary>
        /// Seven fields are required; dimensions, COG and positions are optional here.
        /// </summary>
        private static readonly HashSet<StandardCargoImportField> RequiredFields =
        [
            StandardCargoImportField.Items,
            StandardCargoImportField.Quantity,
            StandardCargoImportField.Weight,
            StandardCargoImportField.PortOfLoading,
            StandardCargoImportField.PortOfDestination,
            StandardCargoImportField.Stackable,
            StandardCargoImportField.DeckOption
        ];

        /// <summary>
        /// Aliases are tried in the order listed and compared after NormalizeHeader, so spacing,
        /// case and punctuation do not matter: "Length [m]" and "Length (m)" both become "lengthm".
        /// </summary>
        private static readonly Dictionary<StandardCargoImportField, string[]> Aliases = new()
        {
            [StandardCargoImportField.Items] = ["Items", "Item", "Name", "Cargo Name", "Description"],
            [StandardCargoImportField.BlockPath] = ["Block", "BlockPath", "Block path"],
            [StandardCargoImportField.Quantity] = ["Quantity", "Qty", "Qtty", "Qty."],
            [StandardCargoImportField.PortOfLoading] = ["POL", "Port Of Loading", "PortOfLoading", "Loading Port"],
            [StandardCargoImportField.PortOfDestination] = ["POD", "Port Of Destination", "PortOfDestination", "Discharge Port"],
            [StandardCargoImportField.Reference] = ["Reference", "Ref", "Port Reference"],
            [StandardCargoImportField.Length] = ["Length [m]", "Length", "Length (m)", "L"],
            [StandardCargoImportField.Width] = ["Width [m]", "Width", "Width (m)", "W"],
            [StandardCargoImportField.Height] = ["Height [m]", "Height", "Height (m)", "H"],
            [StandardCargoImportField.Weight] = ["Weight [t]", "Weight", "Weight (t)", "Mass"],
            [StandardCargoImportField.CogX] = ["Cog X", "COG X", "CogX"],
            [StandardCargoImportField.CogY] = ["Cog Y", "COG Y", "CogY"],
            [StandardCargoImportField.CogZ] = ["Cog Z", "COG Z", "CogZ"],
            [StandardCargoImportField.Stackable] = ["Stackable", "Stacking"],
            [StandardCargoImportField.DeckOption] = ["Stow Req.", "Stow Req", "Deck Option", "Deckoption", "Stow Requirement"],
            [StandardCargoImportField.Notes] = ["Notes", "Note", "notes", "note"],
            [StandardCargoImportField.LPosition] = ["Lcg [m]", "LCG", "LPosition", "L Position"],
            [StandardCargoImportField.TPosition] = ["Tcg [m]", "TCG", "TPosition", "T Position"],
            [StandardCargoImportField.VPosition] = ["Vcg [m]", "VCG", "VPosition", "V Position"],
            [StandardCargoImportField.Rotation] = ["Rotation", "Rotate"],
            [StandardCargoImportField.TowerOdSmall] = ["OD small", "ODSmall"],
            [StandardCargoImportField.TowerOdLarge] = ["OD large", "ODLarge"],
            [StandardCargoImportField.TowerAddToLengthEachSide] = ["add to L each side", "Add to L each side", "AddToLengthEachSide"],
            [StandardCargoImportField.TowerFrameHeight] = ["H of the frames", "FrameHeight"],
            [StandardCargoImportField.TowerFrameWidth] = ["W of the frames", "FrameWidth"]
        };

        public static IReadOnlyList<StandardCargoImportField> GetOrderedFields()
        {
            return OrderedFields;
        }

        public static string GetDisplayName(StandardCargoImportField field)
        {
            // Falls back to the enum name for any field missing from DisplayNames.
            return DisplayNames.TryGetValue(field, out var displayName)
                ? displayName
                : field.ToString();
        }

        public static bool IsRequired(StandardCargoImportField field)
        {
            return RequiredFields.Contains(field);
        }

        public static string? TryAutoDetectHeader(StandardCargoImportField field, IEnumerable<string>? headers)
        {
            if (headers is null)
            {
                return null;
            }

            // Blank headers are dropped first, and with none left no header is detected.
            var candidateHeaders = headers.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            if (candidateHeaders.Count == 0)
            {
                return null;
            }

            // Keys are the original headers, compared case-insensitively, so two headers that
            // differ only in case make ToDictionary throw ArgumentException; the values are the
            // normalized forms.
            var headerMap = candidateHeaders.ToDictionary(header => header, NormalizeHeader, StringComparer.OrdinalIgnoreCase);
            // The first alias in the field's list that matches any header wins, so alias order
            // sets the priority when a sheet has several candidate columns.
            foreach (var alias in GetAliases(field))
            {
                var normalizedAlias = NormalizeHeader(alias);
                // FirstOrDefault on a dictionary yields a default pair with a null Key when
                // nothing matches, and the check below treats that as no match.
                var match = headerMap.FirstOrDefault(entry => entry.Value == normalizedAlias);
                if (!string.IsNullOrWhiteSpace(match.Key))
                {
                    // Returns the header exactly as written in the sheet, so it can be used to
                    // look up the column.
                    return match.Key;
                }
            }

            return null;
        }

        public static string NormalizeHeader(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // Keeps only letters and digits after lower-casing; e.g. "Qty." becomes "qty" and
            // "Stow Req." becomes "stowreq". A null or whitespace value gives an empty string.
            return new string(value
                .Trim()
                .ToLowerInvariant()
                .Where(char.IsLetterOrDigit)
                .ToArray());
        }

        private static IReadOnlyList<string> GetAliases(StandardCargoImportField field)
        {
            // A field with no aliases yields an empty list, and TryAutoDetectHeader then returns
            // null for it.
            return Aliases.TryGetValue(field, out var aliases) ? aliases : Array.Empty<string>();
        }
    }
}
