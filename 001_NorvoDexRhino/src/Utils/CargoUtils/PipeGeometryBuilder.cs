/*
 * Builds a round hollow pipe lying along +X from the origin, with lengths taken as millimetres,
 * plus hatched outlines for top, side and aft views. Build checks the inputs and subtracts an
 * inner cylinder from an outer one. It then appends end circles and hatches to one list.
 * AddGeometryWithMetadata tags every piece with user strings carrying a name and, when given, a
 * layer index from the CargoContext. Failures return a false flag with a message; success returns
 * a PipeGeometryResult holding the list and the dimensions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvoDex.Core.Dto.LayerDto;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace NorvoDex.Rhino.Utils.CargoUtils
{
    internal static class PipeGeometryBuilder
    {
        /// <summary>
        /// Wall thickness as a share of the outer diameter d, so the inner radius is 0.5·d − 0.1·d
        /// = 0.4·d.
        /// </summary>
        private const double WallThicknessRatio = 0.1; // 10% of nominal diameter

        /// <summary>
        /// Guards run in this order: document, layer context, length, width equal to height within
        /// RhinoMath.ZeroTolerance, then positive width. The first rule that fails decides the
        /// message. On failure Result is null; on success ErrorMessage is null.
        /// </summary>
        internal static (bool Success, PipeGeometryResult Result, string ErrorMessage) Build(
            RhinoDoc doc,
            double lengthMm,
            double widthMm,
            double heightMm,
            CargoContext layerContext)
        {
            if (doc == null)
            {
                return (false, null, "Document is not available.");
            }

            if (layerContext == null)
            {
                return (false, null, "Layer context is not available.");
            }

            if (lengthMm <= RhinoMath.ZeroTolerance)
            {
                return (false, null, "Pipe length must be a positive number.");
            }

            // Width and height must describe a single diameter, because the pipe section is a
            // circle.
            if (Math.Abs(widthMm - heightMm) > RhinoMath.ZeroTolerance)
            {
                return (false, null, "Pipe width, height invalid.");
            }
            
            if (widthMm <= RhinoMath.ZeroTolerance)
            {
                return (false, null, "Pipe diameter must be a positive number.");
            }


            // For example, width 500 gives outer radius 250, wall 50 and inner radius 200. Because
            // the inner radius is 0.4·width, the tolerance check below rejects only very small
            // diameters.
            double outerRadius = widthMm / 2.0;
            double wallThickness = widthMm * WallThicknessRatio;
            double innerRadius = outerRadius - wallThickness;
            if (innerRadius <= doc.ModelAbsoluteTolerance)
            {
                return (false, null, "Pipe inner diameter is not valid for the provided dimensions.");
            }

            // The plane's axes are world Y and Z, so its normal is +X and the cylinders run from x
            // = 0 to x = lengthMm. Centring at (0, r, r) makes the pipe touch the y = 0 and z = 0
            // planes and fill 0..2r on both axes.
            Plane planeAtPoint = new Plane(new Point3d(0,outerRadius, outerRadius), Vector3d.YAxis, Vector3d.ZAxis);
            Circle outercircle = new Circle(planeAtPoint, outerRadius);
            Circle innercircle = new Circle(planeAtPoint, innerRadius);
            // Both cylinders are capped at each end so they are closed solids for the Boolean
            // difference.
            Brep outerPipe = new Cylinder(outercircle, lengthMm).ToBrep(true, true);
            Brep innerPipe = new Cylinder(innercircle, lengthMm).ToBrep(true, true);
            
            var pipeBreps = Brep.CreateBooleanDifference(new [] { outerPipe }, new [] { innerPipe }, doc.ModelAbsoluteTolerance);
            
            // Any result other than exactly one solid counts as failure, so a split or empty
            // result never reaches the list.
            if (pipeBreps == null || pipeBreps.Length != 1)
            {
                return (false, null, "Failed to build pipe geometry.");
            }

            var geometry = new List<GeometryBase>();
            AddGeometryWithMetadata(geometry, pipeBreps.FirstOrDefault(), "PipeBody", layerContext.BoxLayer);

            AddPipeBorderSurfaces(geometry, outercircle, innercircle, lengthMm);

            // Top, Side, Front Views
            AddPipeHatches(doc, geometry, lengthMm, outerRadius, innerRadius, layerContext);

            if (geometry.Count == 0)
            {
                return (false, null, "No geometry generated for pipe.");
            }

            // The width is passed as both width and height, since the two were checked to be
            // equal.
            var result = new PipeGeometryResult(
                geometry,
                lengthMm,
                widthMm,
                widthMm);

            return (true, result, null);
        }

        /// <summary>
        /// The aft rings are the cylinders' base circles at x = 0, and copies moved lengthMm along
        /// X give the forward rings. These curves get a name but no layer index, so no layer
        /// override is written for them.
        /// </summary>
        private static void AddPipeBorderSurfaces(
            ICollection<GeometryBase> geometry,
            Circle aftOuterCircle,
            Circle aftInnerCircle,
            double lengthMm)
        {
            if (geometry == null)
            {
                return;
            }

            var aftOuterCurve = aftOuterCircle.ToNurbsCurve();
            var aftInnerCurve = aftInnerCircle.ToNurbsCurve();
            AddGeometryWithMetadata(geometry, aftOuterCurve, "PipeEdgesAft");
            AddGeometryWithMetadata(geometry, aftInnerCurve, "PipeEdgesAft");

            var translation = Transform.Translation(lengthMm, 0, 0);
            // Copying before transforming leaves the aft curves already in the list where they
            // are.
            var fwdOuterCurve = aftOuterCurve?.DuplicateCurve();
            var fwdInnerCurve = aftInnerCurve?.DuplicateCurve();
            fwdOuterCurve?.Transform(translation);
            fwdInnerCurve?.Transform(translation);
            AddGeometryWithMetadata(geometry, fwdOuterCurve, "PipeEdgesFwd");
            AddGeometryWithMetadata(geometry, fwdInnerCurve, "PipeEdgesFwd");
        }

        private static void AddPipeHatches(
            RhinoDoc doc,
            ICollection<GeometryBase> geometry,
            double lengthMm,
            double outerRadius,
            double innerRadius,
            CargoContext layerContext)
        {
            // halfWidth holds the full outer diameter, 2·outerRadius, while halfHeight and
            // halfDepth hold outerRadius.
            double halfWidth = outerRadius * 2.0;
            double halfHeight = outerRadius;
            double halfDepth = outerRadius;

            // Rectangle on z = 0 covering x 0..lengthMm and y 0..2r, the pipe's footprint seen
            // from above.
            var bottomLoop = new PolylineCurve(new[]
{
                new Point3d(0, 0, 0),
                new Point3d(lengthMm, 0, 0),
                new Point3d(lengthMm, halfWidth, 0),
                new Point3d(0, halfWidth, 0),
                new Point3d(0, 0, 0),
            });
            AddHatchByCurves(doc, geometry, new[] { bottomLoop }, "PipeBottomHatch", layerContext.TopViewLayer);

            // Rectangle in the plane y = 2r spanning x 0..lengthMm and z 0..2r, the outline seen
            // from the side.
            var backWallLoop = new PolylineCurve(new[]
{
                new Point3d(0, halfWidth, 0),
                new Point3d(0, halfWidth, halfWidth),
                new Point3d(lengthMm, halfWidth, halfWidth),
                new Point3d(lengthMm, halfWidth, 0),
                new Point3d(0, halfWidth, 0),
            });
            AddHatchByCurves(doc, geometry, new[] { backWallLoop }, "PipeBackHatch", layerContext.SideViewLayer);

            // Plane normal to X at the aft end, centred on the pipe axis at (0, r, r). The outer
            // and inner circles go to one Hatch.Create call, so the hatch can take the inner
            // circle as a hole.
            var plane = new Plane(new Point3d(0, halfHeight, halfDepth), Vector3d.XAxis);
            var outerCircle = new Circle(plane, outerRadius);
            var innerCircle = new Circle(plane, innerRadius);
            var outerCurve = outerCircle.ToNurbsCurve();
            var innerCurve = innerCircle.ToNurbsCurve();
            AddHatchByCurves(doc, geometry, new Curve[] { outerCurve, innerCurve }, "PipeAftHatch", layerContext.AftViewLayer);
        }

        private static void AddHatchByCurves(
            RhinoDoc doc,
            ICollection<GeometryBase> geometry,
            IReadOnlyList<Curve> loops,
            string hatchName,
            int layerIndex)
        {
            if (doc == null || geometry == null || loops == null)
            {
                return;
            }

            // Null or open loops are dropped. If none remain, no hatch is made and nothing is
            // added.
            var validLoops = loops.Where(loop => loop != null && loop.IsClosed).ToArray();
            if (validLoops.Length == 0)
            {
                return;
            }


            // Every hatch uses the solid pattern index from HatchesUtils, with rotation 0 and
            // scale 1.
            int hatchIndex = HatchesUtils.GetOrCreateSolidHatchIndex(doc, HatchPatternFillType.Solid);
            var hatches = Hatch.Create(validLoops, hatchIndex, 0, 1, doc.ModelAbsoluteTolerance);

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

        /// <summary>
        /// layerIndex defaults to -1, which records no layer override. The item is tagged before it
        /// is added, so every listed item already carries its user strings.
        /// </summary>
        private static void AddGeometryWithMetadata(ICollection<GeometryBase> geometry, GeometryBase item, string name, int layerIndex = -1)
        {
            if (geometry == null || item == null)
            {
                return;
            }

            ApplyGeometryMetadata(item, name, layerIndex);
            geometry.Add(item);
        }

        private static void ApplyGeometryMetadata(GeometryBase item, string name, int layerIndex)
        {
            if (item == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(name))
            {
                // The name is trimmed, and a null or whitespace name writes no name string.
                item.SetUserString("Ellarix.Geometry.NameOverride", name.Trim());
            }

            if (layerIndex >= 0)
            {
                // User strings hold text, so the index is written with ToString and must be parsed
                // back by whatever reads it.
                item.SetUserString("Ellarix.Geometry.LayerIndexOverride", layerIndex.ToString());
            }
        }
    }

    /// <summary>
    /// Read-only holder for the generated geometry and its dimensions. Geometry refers to the same
    /// list that Build filled.
    /// </summary>
    internal sealed class PipeGeometryResult
    {
        public PipeGeometryResult(
            IReadOnlyList<GeometryBase> geometry,
            double lengthMm,
            double widthMm,
            double heightMm)
        {
            Geometry = geometry;
            LengthMm = lengthMm;
            WidthMm = widthMm;
            HeightMm = heightMm;
        }

        public IReadOnlyList<GeometryBase> Geometry { get; }

        public double LengthMm { get; }

        public double WidthMm { get; }

        public double HeightMm { get; }
    }
}
