/*
 * Builds the geometry list for a tapered tower cargo section in millimetres from a cargo DTO whose
 * dimensions are in metres. Build validates the inputs, derives the section parameters and the X
 * positions of the two end circles, and then appends geometry to one list in a fixed order. That
 * order is the aft and forward frame boxes with their hatches and edges, a lofted shell between
 * two tilted end circles with caps and hatches, and top-view and side-view outline polylines with
 * hatches. The shell step must succeed first, because the 2D outlines reuse its lean transforms.
 * Every item is tagged with name and layer-index user strings. Failures come back as a tuple with
 * an error message, not as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NorvoDex.Core.Dto.CargoDto;
using NorvoDex.Core.Dto.LayerDto;
using NorvoDex.Core.Utils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Utils.CargoUtils
{
    internal static class TowerGeometryBuilder
    {
        /// <summary>
        /// The centre-to-centre distance in millimetres must be strictly greater than this. A
        /// Length of exactly 1 m (1000 mm) is rejected.
        /// </summary>
        private const double MinTowerLength = 1000;

        /// <summary>
        /// Returns (true, result, null) on success. Otherwise it returns (false, null, message)
        /// from the first check that fails: null inputs, then dimension validation, then shell
        /// creation.
        /// </summary>
        internal static (bool success, TowerSectionGeometryResult result, string errorMessage) Build(
            RhinoDoc doc,
            CargoCreateUpdateDto cargoDto,
            CargoContext layerContext)
        {
            if (doc == null)
            {
                return (false, null, "Document is not available.");
            }

            if (cargoDto == null)
            {
                return (false, null, "Cargo data is not available.");
            }

            if (layerContext == null)
            {
                return (false, null, "Layer context is not available.");
            }

            // Validate and extract tower dimensions
            var dimensionsValidation = ValidateTowerDimensions(cargoDto);
            if (!dimensionsValidation.success)
            {
                return (false, null, dimensionsValidation.errorMessage);
            }

            var parameters = dimensionsValidation.parameters;
            var towerPosition = GetTowerPosition(parameters);

            var tower = new List<GeometryBase>();
            AddFrameGeometry(doc, tower, parameters, towerPosition, layerContext);
            var mainTowerContext = AddMainTowerGeometry(doc, tower, parameters, towerPosition, layerContext);
            // On shell failure the frame geometry already added to the local list is discarded
            // along with it.
            if (!mainTowerContext.IsValid)
            {
                return (false, null, "Failed to create tower shell geometry.");
            }

            AddTower2DHatches(doc, tower, parameters, towerPosition, mainTowerContext, layerContext);

            if (tower.Count == 0)
            {
                return (false, null, "Failed to create tower section geometry.");
            }

            return (true, new TowerSectionGeometryResult(tower), null);
        }

        // Validates tower dimensions and returns extracted parameters
        private static (bool success, TowerSectionParameters parameters, string errorMessage) ValidateTowerDimensions(CargoCreateUpdateDto cargoDto)
        {
            // Extract raw values from DTO
            var addToLengthMm = MathUtils.MetersToMillimeters(cargoDto.TowerAddToLengthEachSide ?? 0);
            // Missing DTO values become 0, so an absent OD or frame size fails the positive checks
            // below. An absent add-to-length becomes 0, which is accepted.
            var odSmall = MathUtils.MetersToMillimeters(cargoDto.TowerOdSmall ?? 0);
            var odLarge = MathUtils.MetersToMillimeters(cargoDto.TowerOdLarge ?? 0);
            var frameHeight = MathUtils.MetersToMillimeters(cargoDto.TowerFrameHeight ?? 0);
            var frameWidth = MathUtils.MetersToMillimeters(cargoDto.TowerFrameWidth ?? 0);

            // Length is the direct center-to-center distance
            double lengthMm = cargoDto.Length.HasValue
                ? MathUtils.MetersToMillimeters(cargoDto.Length.Value)
                : 0;

            // Validate all dimension requirements
            if (lengthMm <= MinTowerLength)
            {
                // A missing Length also ends here, because it was turned into 0.
                return (false, default, "Tower length (center-to-center) must be a positive number.");
            }

            if (odSmall <= RhinoMath.ZeroTolerance)
            {
                return (false, default, "Tower OD small must be a positive number.");
            }

            if (odLarge <= RhinoMath.ZeroTolerance)
            {
                return (false, default, "Tower OD large must be a positive number.");
            }

            // Equal ODs, within tolerance, are allowed and give a straight cylinder with no taper.
            if (odSmall > odLarge + RhinoMath.ZeroTolerance)
            {
                return (false, default, "Tower OD small must be less than or equal to OD large.");
            }

            if (frameWidth <= RhinoMath.ZeroTolerance)
            {
                return (false, default, "Tower frame width must be a positive number.");
            }

            if (frameHeight <= RhinoMath.ZeroTolerance)
            {
                return (false, default, "Tower frame height must be a positive number.");
            }

            if (addToLengthMm < 0)
            {
                return (false, default, "Tower add-to-length must be >= 0.");
            }

            // Total length follows the straight taper line between both ends plus the add-to-length on each side
            var taperRadiusDifferenceMm = Math.Abs((odLarge / 2.0) - (odSmall / 2.0));
            // The taper length is the slant between the two end radii. For example, Length 10 m,
            // OD large 4 m and OD small 3 m give a radius difference of 500. The slant is then
            // sqrt(10000² + 500²) ≈ 10012.49, and with an add-to-length of 500 the total is ≈
            // 11012.49.
            var taperLengthMm = Math.Sqrt((lengthMm * lengthMm) + (taperRadiusDifferenceMm * taperRadiusDifferenceMm));
            var totalTowerLengthMm = taperLengthMm + (addToLengthMm * 2.0);

            // The frame length is 1.5 × add-to-length (750 for an add-to-length of 500). Note that
            // the large radius is passed before the small radius here.
            var parameters = new TowerSectionParameters(
                lengthMm,
                totalTowerLengthMm,
                addToLengthMm * 1.5,
                frameWidth,
                frameHeight,
                addToLengthMm,
                odSmall,
                odLarge,
                odLarge / 2.0,
                odSmall / 2.0);

            return (true, parameters, null);
        }

        // Extract tower position from parameters
        private static TowerSectionPosition GetTowerPosition(
            TowerSectionParameters parameters)
        {
            // The end circles sit at X = add-to-length and X = total − add-to-length, so they are
            // one taper length apart (500 and ≈10512.49 in the example above). A centreline at
            // half the large OD puts the widest edge of the tower at Y = 0.
            var aftX = parameters.AddToLengthMm;
            var fwdX = parameters.TotalLengthMm - parameters.AddToLengthMm;
            var centerlineY = parameters.OdLargeMm / 2.0;
            return new TowerSectionPosition(aftX, fwdX, centerlineY);
        }

        // Adds frame boxes (aft and forward) with detail geometry
        private static void AddFrameGeometry(
            RhinoDoc doc,
            List<GeometryBase> geometry,
            TowerSectionParameters parameters,
            TowerSectionPosition position,
            CargoContext layerContext)
        {
            // The aft frame runs from X = 0 to the frame length and the forward frame ends at the
            // total length. Both are centred on the centreline in Y and span Z from 0 to the frame
            // height.
            var aftFrameBrep = CreateFrameBox(
                0,
                parameters.FrameLengthMm,
                position.CenterlineY,
                parameters.FrameWidthMm,
                parameters.FrameHeightMm);

            var fwdFrameBrep = CreateFrameBox(
                parameters.TotalLengthMm - parameters.FrameLengthMm,
                parameters.TotalLengthMm,
                position.CenterlineY,
                parameters.FrameWidthMm,
                parameters.FrameHeightMm);

            AddFrameDetails(
                doc,
                geometry,
                aftFrameBrep,
                "FrameAft",
                "FrameAftHatch",
                "FrameAftEdges",
                layerContext);
            AddFrameDetails(
                doc,
                geometry,
                fwdFrameBrep,
                "FrameFwd",
                "FrameFwdHatch",
                "FrameFwdEdges",
                layerContext);
        }

        // Creates a frame box Brep from bounding points
        private static Brep CreateFrameBox(
            double startX,
            double endX,
            double centerlineY,
            double frameWidthMm,
            double frameHeightMm)
        {
            // The two points are the minimum and maximum corners of an axis-aligned box, which is
            // then converted to a closed box Brep.
            return new Box(new BoundingBox(
                    new Point3d(startX, centerlineY - frameWidthMm / 2.0, 0),
                    new Point3d(endX, centerlineY + frameWidthMm / 2.0, frameHeightMm)))
                .ToBrep();
        }

        /// <summary>
        /// Adds the box Brep on the box layer, the solid hatches built from it on the hatch layer,
        /// and each edge curve with no layer override. It does nothing if the document, list or
        /// Brep is null.
        /// </summary>
        private static void AddFrameDetails(
            RhinoDoc doc,
            List<GeometryBase> geometry,
            Brep frameBrep,
            string brepName,
            string hatchName,
            string edgeName,
            CargoContext layerContext)
        {
            if (doc == null || geometry == null || frameBrep == null)
            {
                return;
            }

            AddGeometryWithMetadata(geometry, frameBrep, brepName, layerContext.BoxLayer);

            foreach (var frameHatch in HatchesUtils.CreateSolidHatchesFromBrep(doc, frameBrep))
            {
                AddGeometryWithMetadata(geometry, frameHatch, hatchName, layerContext.HatchLayer);
            }

            foreach (var edge in frameBrep.DuplicateEdgeCurves())
            {
                // A layer index of -1 makes ApplyGeometryMetadata skip the layer override, so
                // edges get only a name.
                AddGeometryWithMetadata(geometry, edge, edgeName, -1);
            }
        }

        // Adds main tower shell geometry (circles, transforms, loft, faces, and hatches)
        private static MainTowerGeometryContext AddMainTowerGeometry(
            RhinoDoc doc,
            List<GeometryBase> geometry,
            TowerSectionParameters parameters,
            TowerSectionPosition position,
            CargoContext layerContext)
        {
            if (doc == null || geometry == null)
            {
                return MainTowerGeometryContext.Invalid;
            }

            // Each circle's centre is one radius above the frame top, so before the lean its
            // lowest point rests on the frame top.
            var aftCenterZ = parameters.FrameHeightMm + parameters.LargeRadius;
            var fwdCenterZ = parameters.FrameHeightMm + parameters.SmallRadius;

            var aftCenter = new Point3d(position.AftX, position.CenterlineY, aftCenterZ);
            var fwdCenter = new Point3d(position.FwdX, position.CenterlineY, fwdCenterZ);

            var aftCircle = new Circle(new Plane(aftCenter, Vector3d.XAxis), parameters.LargeRadius);
            var fwdCircle = new Circle(new Plane(fwdCenter, Vector3d.XAxis), parameters.SmallRadius);

            var aftLeanOrigin = new Point3d(aftCenter.X, aftCenter.Y, parameters.FrameHeightMm);
            var fwdLeanOrigin = new Point3d(fwdCenter.X, aftCenter.Y, parameters.FrameHeightMm);

            // The lean angle is atan2(large radius − small radius, centre distance). For example,
            // 500 / 10000 gives ≈0.04996 rad. It is not negative when OD small ≤ OD large.
            var leanAngle = Math.Atan2(
                parameters.LargeRadius - parameters.SmallRadius,
                parameters.CenterDistanceMm);

            // Each circle is rotated about a Y-direction axis through its own lowest point, so
            // that point stays on the frame top. Angles within the document's angle tolerance fall
            // back to identity, so equal ODs give untilted circles.
            var leanTransformAft = Math.Abs(leanAngle) <= doc.ModelAngleToleranceRadians
                ? Transform.Identity
                : Transform.Rotation(leanAngle, Vector3d.YAxis, aftLeanOrigin);
            var leanTransformFwd = Math.Abs(leanAngle) <= doc.ModelAngleToleranceRadians
                ? Transform.Identity
                : Transform.Rotation(leanAngle, Vector3d.YAxis, fwdLeanOrigin);
            if (!leanTransformAft.IsValid || !leanTransformFwd.IsValid)
            {
                return MainTowerGeometryContext.Invalid;
            }

            // Both transforms come from the same angle test, so they are either both identity or
            // both rotations.
            if (!leanTransformAft.IsIdentity || !leanTransformFwd.IsIdentity)
            {
                aftCircle.Transform(leanTransformAft);
                fwdCircle.Transform(leanTransformFwd);
            }

            var aftCurve = aftCircle.ToNurbsCurve();
            var fwdCurve = fwdCircle.ToNurbsCurve();
            // The "R" format with the invariant culture stores a string that parses back to the
            // same double whatever the locale. The same value is written to both end curves.
            var leanAngleString = leanAngle.ToString("R", CultureInfo.InvariantCulture);
            aftCurve.SetUserString("TowerLeanAngleRad", leanAngleString);
            fwdCurve.SetUserString("TowerLeanAngleRad", leanAngleString);

            // This is a straight, open loft between the two circles; only the first returned Brep
            // is used as the shell.
            var lofted = Brep.CreateFromLoft(
                new Curve[] { aftCurve, fwdCurve },
                Point3d.Unset,
                Point3d.Unset,
                LoftType.Straight,
                false);

            var shell = lofted?.FirstOrDefault();
            if (shell == null)
            {
                return MainTowerGeometryContext.Invalid;
            }

            AddGeometryWithMetadata(geometry, shell, "TowerMain", layerContext.BoxLayer);

            // Both end OD curves, and later both end hatches, go to the aft-view layer. Their caps
            // go to the box layer.
            AddGeometryWithMetadata(geometry, aftCurve, "AftOD", layerContext.AftViewLayer);
            AddTowerFace(doc, geometry, aftCurve, "AftFace", "AftView Hatch", layerContext);

            AddGeometryWithMetadata(geometry, fwdCurve, "FwdOD", layerContext.AftViewLayer);
            AddTowerFace(doc, geometry, fwdCurve, "FrontFace", "FrontView Hatch", layerContext);

            // The lean transforms are returned so that AddTower2DHatches can tilt the side outline
            // to match the circles.
            return new MainTowerGeometryContext(true, leanTransformAft, leanTransformFwd);
        }

        // Adds top/side 2D border and hatch geometry
        private static void AddTower2DHatches(
            RhinoDoc doc,
            List<GeometryBase> geometry,
            TowerSectionParameters parameters,
            TowerSectionPosition position,
            MainTowerGeometryContext mainTowerContext,
            CargoContext layerContext)
        {
            if (doc == null || geometry == null || !mainTowerContext.IsValid)
            {
                return;
            }

            var frameTopTransformAft = mainTowerContext.LeanTransformAft;
            var frameTopTransformFwd = mainTowerContext.LeanTransformFwd;

            var aftX = position.AftX;
            var fwdX = position.FwdX;

            // The top-view outline is a closed trapezoid at frame-top height. It is 2 × large
            // radius wide at the aft X and narrows to 2 × small radius at the forward X. Repeating
            // topP1 closes it so a hatch can be made from it. No lean is applied to it.
            var topP1 = new Point3d(aftX, position.CenterlineY - parameters.LargeRadius, parameters.FrameHeightMm);
            var topP2 = new Point3d(fwdX, position.CenterlineY - parameters.SmallRadius, parameters.FrameHeightMm);
            var topP3 = new Point3d(fwdX, position.CenterlineY + parameters.SmallRadius, parameters.FrameHeightMm);
            var topP4 = new Point3d(aftX, position.CenterlineY + parameters.LargeRadius, parameters.FrameHeightMm);
            var topBorderCurve = new PolylineCurve(new[]
            {
                topP1,
                topP2,
                topP3,
                topP4,
                topP1
            });
            AddGeometryWithMetadata(geometry, topBorderCurve, "TopView Border", layerContext.TopViewLayer);
            AddHatchByCurve(doc, geometry, topBorderCurve, "TopView Hatch", layerContext.TopViewLayer);

            // The side outline's lower corners sit on the frame top, and its upper corners are 2 ×
            // radius higher at each end. Only the upper corners are rotated by the matching lean
            // transform; a rotation about Y does not change their Y values.
            var sideP1 = new Point3d(aftX, position.CenterlineY + parameters.LargeRadius, parameters.FrameHeightMm);
            var sideP2 = new Point3d(aftX, position.CenterlineY + parameters.LargeRadius, parameters.FrameHeightMm + parameters.LargeRadius * 2.0);
            var sideP3 = new Point3d(fwdX, position.CenterlineY + parameters.SmallRadius, parameters.FrameHeightMm + parameters.SmallRadius * 2.0);
            var sideP4 = new Point3d(fwdX, position.CenterlineY + parameters.SmallRadius, parameters.FrameHeightMm);
            sideP2.Transform(frameTopTransformAft);
            sideP3.Transform(frameTopTransformFwd);
            var sideBorderCurve = new PolylineCurve(new[]
            {
                sideP1,
                sideP2,
                sideP3,
                sideP4,
                sideP1
            });
            AddGeometryWithMetadata(geometry, sideBorderCurve, "SideView Border", layerContext.SideViewLayer);
            AddHatchByCurve(doc, geometry, sideBorderCurve, "SideView Hatch", layerContext.SideViewLayer);
        }

        // Creates a face with cap and hatch geometry
        private static void AddTowerFace(
            RhinoDoc doc,
            List<GeometryBase> geometry,
            Curve boundary,
            string capName,
            string hatchName,
            CargoContext layerContext)
        {
            // Skips open or null boundaries, since neither planar caps nor hatches can be built
            // from them.
            if (doc == null || geometry == null || boundary == null || !boundary.IsClosed)
            {
                return;
            }

            // CreatePlanarBreps can return null, and null entries are skipped, so an end may end
            // up with a hatch but no cap.
            var planarBreps = Brep.CreatePlanarBreps(boundary, doc.ModelAbsoluteTolerance);
            if (planarBreps != null)
            {
                foreach (var planar in planarBreps)
                {
                    if (planar != null)
                    {
                        AddGeometryWithMetadata(geometry, planar, capName, layerContext.BoxLayer);
                    }
                }
            }

            AddHatchByCurve(doc, geometry, boundary, hatchName, layerContext.AftViewLayer);
        }

        // Create a hatch from a boundary curve
        private static void AddHatchByCurve(RhinoDoc doc, List<GeometryBase> geometry, Curve curve, string hatchName, int layerIndex)
        {
            if (doc == null || geometry == null || curve == null || !curve.IsClosed)
            {
                return;
            }

            // This uses the document's solid hatch pattern, creating it if needed, with rotation 0
            // and scale 1 at the model tolerance.
            var hatchIndex = HatchesUtils.GetOrCreateSolidHatchIndex(doc, HatchPatternFillType.Solid);
            var hatches = Hatch.Create(new[] { curve }, hatchIndex, 0, 1, doc.ModelAbsoluteTolerance);

            if (hatches == null || hatches.Length == 0)
            {
                return;
            }

            foreach (var hatch in hatches)
            {
                if (hatch != null)
                {
                    AddGeometryWithMetadata(geometry, hatch, hatchName, layerIndex);
                }
            }
        }

        // Adds geometry to a collection and applies name/layer metadata
        private static void AddGeometryWithMetadata(ICollection<GeometryBase> geometry, GeometryBase item, string name, int layerIndex = -1)
        {
            if (geometry == null || item == null)
            {
                return;
            }
            // Metadata is written onto the item before it is added. Null items are skipped
            // silently rather than added.
            ApplyGeometryMetadata(item, name, layerIndex);
            geometry.Add(item);
        }

        private static void ApplyGeometryMetadata(GeometryBase item, string name, int layerIndex)
        {
            if (item == null)
            {
                return;
            }

            // Blank names are not written, and non-blank names are trimmed before storing.
            if (!string.IsNullOrWhiteSpace(name))
            {
                item.SetUserString("Ellarix.Geometry.NameOverride", name.Trim());
            }

            // Any negative index means no layer override; callers use -1 for that.
            if (layerIndex >= 0)
            {
                item.SetUserString("Ellarix.Geometry.LayerIndexOverride", layerIndex.ToString());
            }
        }

        /// <summary>
        /// Holds validated section values, all in millimetres. The radii are half the ODs, and the
        /// frame length is 1.5 × add-to-length.
        /// </summary>
        private readonly struct TowerSectionParameters
        {
            public TowerSectionParameters(
                double centerDistanceMm,
                double totalLengthMm,
                double frameLengthMm,
                double frameWidthMm,
                double frameHeightMm,
                double addToLengthMm,
                double odSmallMm,
                double odLargeMm,
                double largeRadius,
                double smallRadius)
            {
                CenterDistanceMm = centerDistanceMm;
                TotalLengthMm = totalLengthMm;
                FrameLengthMm = frameLengthMm;
                FrameWidthMm = frameWidthMm;
                FrameHeightMm = frameHeightMm;
                AddToLengthMm = addToLengthMm;
                OdSmallMm = odSmallMm;
                OdLargeMm = odLargeMm;
                LargeRadius = largeRadius;
                SmallRadius = smallRadius;
            }

            public double CenterDistanceMm
            {
                get;
            }

            public double TotalLengthMm
            {
                get;
            }
            public double FrameLengthMm
            {
                get;
            }
            public double FrameWidthMm
            {
                get;
            }
            public double FrameHeightMm
            {
                get;
            }
            public double AddToLengthMm
            {
                get;
            }
            public double OdSmallMm
            {
                get;
            }
            public double OdLargeMm
            {
                get;
            }
            public double LargeRadius
            {
                get;
            }
            public double SmallRadius
            {
                get;
            }
        }

        /// <summary>
        /// Holds the X of the aft and forward circle centres and the shared centreline Y, as
        /// computed by GetTowerPosition.
        /// </summary>
        private readonly struct TowerSectionPosition
        {
            public TowerSectionPosition(double aftX, double fwdX, double centerlineY)
            {
                AftX = aftX;
                FwdX = fwdX;
                CenterlineY = centerlineY;
            }

            public double AftX
            {
                get;
            }
            public double FwdX
            {
                get;
            }
            public double CenterlineY
            {
                get;
            }
        }

        /// <summary>
        /// Reports whether the shell was built and carries the end-circle lean transforms. Invalid,
        /// like the default value, has IsValid false; Invalid also uses identity transforms.
        /// </summary>
        private readonly struct MainTowerGeometryContext
        {
            public MainTowerGeometryContext(bool isValid, Transform leanTransformAft, Transform leanTransformFwd)
            {
                IsValid = isValid;
                LeanTransformAft = leanTransformAft;
                LeanTransformFwd = leanTransformFwd;
            }

            public static MainTowerGeometryContext Invalid
            {
                get
                {
                    return new MainTowerGeometryContext(false, Transform.Identity, Transform.Identity);
                }
            }

            public bool IsValid
            {
                get;
            }

            public Transform LeanTransformAft
            {
                get;
            }
            public Transform LeanTransformFwd
            {
                get;
            }
        }
    }
}
