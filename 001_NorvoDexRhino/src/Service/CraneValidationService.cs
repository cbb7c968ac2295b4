/*
 * Checks that a crane's placed block instances in a Rhino document agree with the crane's
 * configured position for the document's ship. ValidatePosition finds the ship by identifier and
 * the crane by id in CraneConfig. It then loads exactly one LowerBody, UpperBody and Jib instance
 * and runs five geometric checks in order, stopping at the first failure. Failed lookups and
 * mismatches are logged and reported as false. The luffing hinge found by the third check feeds
 * the hinge-offset and jib-length checks, so that order matters. All comparisons use the
 * document's absolute tolerance.
 */
using NorvoDex.Core.Config;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Utils;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using NorvoDex.Rhino.Utils.CraneUtils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Linq;

namespace NorvoDex.Rhino.Service;

public sealed class CraneValidationService : ICraneValidationService
{
    private readonly CraneConfig _craneConfig;
    private readonly IDocumentService _documentService;

    public CraneValidationService(CraneConfig craneConfig, IDocumentService documentService)
    {
        _craneConfig = craneConfig ?? throw new ArgumentNullException(nameof(craneConfig));
        _documentService = documentService ?? throw new ArgumentNullException(nameof(documentService));
    }

    public bool ValidatePosition(RhinoDoc doc, int craneId)
    {
        // Crane ids must be positive; zero or negative fails without logging.
        if (doc is null || craneId <= 0)
        {
            return false;
        }

        if (!TryGetCraneConfig(doc, craneId, out var config))
        {
            return false;
        }

        if (!TryLoadRequiredParts(doc, craneId, out var parts))
        {
            return false;
        }

        var check = new GeometryCheck(craneId, doc);
        var swingBase = config.SwingBasePoint.ToPoint3d();

        if (!check.LowerBodySwingAnchor(parts, swingBase)) return false;
        if (!check.UpperBodySwingAnchor(parts, swingBase)) return false;
        // The hinge point resolved here is reused by the next two checks.
        if (!check.JibOriginOnLuffingHinge(parts, out var luffingHinge)) return false;
        if (!check.HingeOffsetMatches(swingBase, luffingHinge, config)) return false;
        if (!check.JibLengthMatches(parts, luffingHinge, config)) return false;

        return true;
    }

    private bool TryGetCraneConfig(RhinoDoc doc, int craneId, out CranePositionConfig? config)
    {
        config = null;

        // A failure to read the ship identifier is logged as a warning and turned into false
        // instead of escaping.
        string shipName;
        try
        {
            shipName = _documentService.GetShipIdentifier(doc);
        }
        catch (Exception ex)
        {
            Logger.Warn($"Crane validation: cannot determine ship. {ex.Message}");
            return false;
        }

        // Ship matching uses string.Equals without a comparer, so it is ordinal and
        // case-sensitive; the first match wins.
        var ship = _craneConfig.Ships.FirstOrDefault(s => string.Equals(s.ShipType, shipName));
        if (ship is null)
        {
            Logger.Warn($"Crane validation: ship '{shipName}' not configured.");
            return false;
        }

        // Only the first crane entry with this id is used if the config repeats it.
        config = ship.Cranes.FirstOrDefault(c => c.Id == craneId);
        if (config is not null)
        {
            return true;
        }

        Logger.Warn($"Crane validation: crane {craneId} not configured for ship '{shipName}'.");
        return false;
    }

    private static bool TryLoadRequiredParts(RhinoDoc doc, int craneId, out CraneParts parts)
    {
        // Left as null on every failure path; callers must only use parts when the method returns
        // true.
        parts = null!;

        System.Collections.Generic.IReadOnlyList<Core.Dto.CraneDto.CranePartInfo> craneParts;
        try
        {
            // The result is keyed by crane id; a missing key and an empty list both count as no
            // parts.
            var partsById = CranePartResolver.LoadPartsById(doc, craneId);
            if (!partsById.TryGetValue(craneId, out var found) || found.Count == 0)
            {
                Logger.Error($"Crane validation: no parts found for crane {craneId}.");
                return false;
            }
            craneParts = found;
        }
        catch (Exception ex)
        {
            Logger.Error($"Crane validation: failed to load parts. {ex.Message}");
            return false;
        }

        // All three parts are resolved before the null check, so each missing part gets its own
        // log line.
        var lowerBody = ResolveSinglePart(doc, craneId, craneParts, CraneComponentType.LowerBody);
        var upperBody = ResolveSinglePart(doc, craneId, craneParts, CraneComponentType.UpperBody);
        var jib = ResolveSinglePart(doc, craneId, craneParts, CraneComponentType.Jib);
        if (lowerBody is null || upperBody is null || jib is null)
        {
            return false;
        }

        parts = new CraneParts(lowerBody, upperBody, jib);
        return true;
    }

    private static InstanceObject? ResolveSinglePart(RhinoDoc doc, int craneId,
        System.Collections.Generic.IReadOnlyList<Core.Dto.CraneDto.CranePartInfo> parts,
        CraneComponentType type)
    {
        // Exactly one part of the type is required; zero and duplicates both fail, with the count
        // logged.
        var matching = parts.Where(p => p.ComponentType == type).ToArray();
        if (matching.Length != 1)
        {
            Logger.Error($"Crane {craneId}: expected 1 {type}, found {matching.Length}.");
            return null;
        }

        var rhinoObject = doc.Objects.FindId(matching[0].ObjectId);
        // The object must be a block instance that is not deleted; any other object type fails.
        if (rhinoObject is InstanceObject instance && !rhinoObject.IsDeleted)
        {
            return instance;
        }

        Logger.Error($"Crane {craneId}: {type} object not found or deleted.");
        return null;
    }

    private sealed class CraneParts
    {
        public CraneParts(InstanceObject lowerBody, InstanceObject upperBody, InstanceObject jib)
        {
            LowerBody = lowerBody;
            UpperBody = upperBody;
            Jib = jib;
        }

        public InstanceObject LowerBody { get; }
        public InstanceObject UpperBody { get; }
        public InstanceObject Jib { get; }
    }

    /// <summary>
    /// Captures the crane id for log messages and the document tolerance once, so every check
    /// compares against the same tolerance.
    /// </summary>
    private readonly struct GeometryCheck
    {
        private readonly int _craneId;
        private readonly RhinoDoc _doc;
        private readonly double _tolerance;

        public GeometryCheck(int craneId, RhinoDoc doc)
        {
            _craneId = craneId;
            _doc = doc;
            _tolerance = doc.ModelAbsoluteTolerance;
        }

        public bool LowerBodySwingAnchor(CraneParts parts, Point3d swingBase)
        {
            return AssertAnchorOnPoint(
                parts.LowerBody,
                partLabel: "LowerBody",
                anchorName: "SwingAnchor",
                AnchorMode.Center,
                expected: swingBase,
                expectedLabel: "config swing base");
        }

        /// <summary>
        /// The UpperBody anchor uses centre-bottom while the LowerBody uses the centre, yet both
        /// must land on the same configured swing base.
        /// </summary>
        public bool UpperBodySwingAnchor(CraneParts parts, Point3d swingBase)
        {
            return AssertAnchorOnPoint(
                parts.UpperBody,
                partLabel: "UpperBody",
                anchorName: "SwingAnchor",
                AnchorMode.CenterBottom,
                expected: swingBase,
                expectedLabel: "config swing base");
        }

        public bool JibOriginOnLuffingHinge(CraneParts parts, out Point3d luffingHinge)
        {
            // The LuffingAnchor centre is the hinge; the jib block's origin must sit on it.
            if (!TryResolveNamedAnchor(parts.UpperBody, "LuffingAnchor", AnchorMode.Center, out luffingHinge))
            {
                Logger.Error($"Crane {_craneId}: UpperBody has no 'LuffingAnchor' anchor.");
                return false;
            }

            var jibOrigin = TransformOrigin(parts.Jib.InstanceXform);
            return PointsMatch("Jib origin", jibOrigin, "UpperBody luffing anchor", luffingHinge);
        }

        public bool HingeOffsetMatches(Point3d swingBase, Point3d luffingHinge, CranePositionConfig config)
        {
            // Compares the configured offset with the distance DistanceXy gives between hinge and
            // swing base.
            return DimensionMatch("HingeOffsetMm", config.HingeOffsetMm, MathUtils.DistanceXy(luffingHinge, swingBase));
        }

        public bool JibLengthMatches(CraneParts parts, Point3d luffingHinge, CranePositionConfig config)
        {
            // The hook-roll centre is looked up with the configured jib length, then compared
            // against the full 3D distance to the hinge.
            var hookRoll = CraneUtils.GetHookRollCenterPoint(_doc, parts.Jib.Id, config.JibLengthMm);
            if (!hookRoll.IsValid)
            {
                Logger.Error($"Crane {_craneId}: cannot resolve hook-roll centre to validate jib length.");
                return false;
            }

            return DimensionMatch("JibLengthMm", config.JibLengthMm, hookRoll.DistanceTo(luffingHinge));
        }

        private bool AssertAnchorOnPoint(
            InstanceObject instance,
            string partLabel,
            string anchorName,
            AnchorMode mode,
            Point3d expected,
            string expectedLabel)
        {
            if (!TryResolveNamedAnchor(instance, anchorName, mode, out var actual))
            {
                Logger.Error($"Crane {_craneId}: {partLabel} has no '{anchorName}' anchor.");
                return false;
            }

            return PointsMatch(
                $"{partLabel} {anchorName} ({mode})", actual,
                expectedLabel, expected);
        }

        private bool DimensionMatch(string label, double configured, double geometry)
        {
            // The absolute difference is computed only for the log: configured 30000 against
            // geometry 29999.5 logs diff=0.5 mm.
            var delta = Math.Abs(configured - geometry);
            if (MathUtils.Equals(configured, geometry, _tolerance))
            {
                return true;
            }

            Logger.Error($"Crane {_craneId}: {label} config={configured:0.##} vs geometry={geometry:0.##}, diff={delta:0.##} mm.");
            return false;
        }

        private bool PointsMatch(string actualLabel, Point3d actual, string expectedLabel, Point3d expected)
        {
            var delta = actual.DistanceTo(expected);
            // Points match when their distance equals zero within the document tolerance.
            if (MathUtils.Equals(delta, 0.0, _tolerance))
            {
                return true;
            }

            Logger.Error($"Crane {_craneId}: {actualLabel} {Fmt(actual)} vs {expectedLabel} {Fmt(expected)}, dist={delta:0.##}.");
            return false;
        }

        private static bool TryResolveNamedAnchor(
            InstanceObject instance,
            string objectName,
            AnchorMode mode,
            out Point3d point)
        {
            point = Point3d.Unset;

            var instanceDef = instance.InstanceDefinition;
            if (instanceDef is null)
            {
                return false;
            }

            // The anchor is the union of bounding boxes of every definition object with this name,
            // taken in world coordinates through the instance transform.
            var bbox = FindNamedBoundingBox(instanceDef.GetObjects(), instance.InstanceXform, objectName);
            if (!bbox.IsValid)
            {
                return false;
            }

            // Example: a box from (0,0,0) to (2,4,6) gives centre (1,2,3) and centre-bottom
            // (1,2,0).
            point = mode == AnchorMode.CenterBottom
                ? new Point3d(bbox.Center.X, bbox.Center.Y, bbox.Min.Z)
                : bbox.Center;
            return true;
        }

        private static BoundingBox FindNamedBoundingBox(RhinoObject[]? objects, Transform transform, string objectName)
        {
            if (objects is null || objects.Length <= 0)
            {
                return BoundingBox.Empty;
            }

            var union = BoundingBox.Empty;
            foreach (var obj in objects)
            {
                // Objects without geometry, or whose name differs under ordinal case-sensitive
                // comparison, are skipped.
                if (obj?.Geometry is null || !string.Equals(obj.GetObjectName(), objectName))
                {
                    continue;
                }

                var bbox = obj.GetBoundingBoxInTargetCoordinates(transform, false, false);
                if (!bbox.IsValid)
                {
                    continue;
                }

                // BoundingBox.Empty is not valid, so the first valid box seeds the union instead
                // of being merged with it.
                union = union.IsValid ? BoundingBox.Union(union, bbox) : bbox;
            }

            return union;
        }

        private static Point3d TransformOrigin(Transform xform)
        {
            // Transforming the world origin yields where the block's insertion point lands in the
            // model.
            var origin = Point3d.Origin;
            origin.Transform(xform);
            return origin;
        }

        /// <summary>
        /// Unset points print as "(Unset)" instead of their sentinel coordinates.
        /// </summary>
        private static string Fmt(Point3d p) =>
            p == Point3d.Unset ? "(Unset)" : $"({p.X:0.###}, {p.Y:0.###}, {p.Z:0.###})";
    }

    private enum AnchorMode
    {
        Center,
        CenterBottom
    }
}
