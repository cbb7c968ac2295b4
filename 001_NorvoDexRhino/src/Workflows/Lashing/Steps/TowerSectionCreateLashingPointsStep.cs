/*
 * Rebuilds the lashing blocks inside the block definitions of selected tower-section instances.
 * Execute filters the targets to tower sections, reads the requested count from workflow state
 * and, unless the count is zero, resolves the lashing block definition. Each distinct definition
 * is then processed once: its two OD circles named AftOD and FwdOD are found, including circles
 * inside nested MainCargoGeometry instances. Anchor points at fixed angles on each circle become
 * transformed block references. The definition geometry is then rewritten, keeping its own
 * objects, dropping earlier lashing objects tagged with the ObjectSourceKey user string and
 * appending the new ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Core.Dto.LayerDto;
using NorvoDex.Core.Utils;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Workflows.Lashing.Steps
{
    /// <summary>
    /// Workflow step that places lashing blocks on tower-section definitions or, for a count of
    /// zero, removes them.
    /// </summary>
    internal sealed class TowerSectionCreateLashingPointsStep : ICargoLashingWorkflowStep
    {
        private const string PointNamePrefix = "LashingPoint_";
        private const string BlockNamePrefix = "LashingBlock_";
        private const int ZeroLashingPoints = 0;
        private const int TwoLashingPoints = 2;
        private const int FourLashingPoints = 4;
        private const int RequiredAftFaceCircleCount = 2;
        /// <summary>
        /// Full X distance applied around each anchor: the block origin is moved 20 units toward -X
        /// for an aft circle and 20 units toward +X for a forward circle.
        /// </summary>
        private const double TowerLashingXSpan = 40.0;
        /// <summary>
        /// Each angle produces two anchors on a circle, and its suffixes are matched to them in
        /// order, so two points per circle use only 45°.
        /// </summary>
        private static readonly (double angleDeg, string[] suffixes)[] TwoLashingAngleSets =
        {
            (45, ["a", "b"]),
        };
        /// <summary>
        /// Four points per circle use both 45° and 55°, labelled a–d, so one definition with two
        /// circles gets 8 blocks instead of 4.
        /// </summary>
        private static readonly (double angleDeg, string[] suffixes)[] FourLashingAngleSets =
        {
            (45, ["a", "b"]),
            (55, ["c", "d"]),
        };

        public string Name => "CreateLashingPointsStep";

        public CargoLashingStepResult Execute(CargoLashingWorkflowContext context)
        {
            var targetInstances = ResolveTowerInstances(context);

            if (targetInstances.Count == 0)
            {
                return CargoLashingStepResult.Fail("No tower section instances were selected for lashing point creation.");
            }

            // The selected count is checked on the next lines, and any value other than 0, 2 or 4
            // fails the step.
            context.TryGetState("SelectedLashingNumber", out int selectedLashingNumber);
            var layerContext = context.LayerContext;
            if (!IsSupportedLashingCount(selectedLashingNumber))
            {
                return CargoLashingStepResult.Fail(
                    $"Invalid lashing point count '{selectedLashingNumber}'. Only {ZeroLashingPoints}, {TwoLashingPoints} or {FourLashingPoints} are supported.");
            }

            // A count of zero means clear: no block definition is resolved, and each definition is
            // rewritten with its lashing objects removed and nothing added.
            var clearPoints = selectedLashingNumber == ZeroLashingPoints;

            InstanceDefinition lashingBlockDefinition = null;
            if (!clearPoints &&
                !StepHelperUtils.TryResolveLashingBlockDefinition(
                    context.Doc,
                    "Lashing",
                    "TowerLashingPoints",
                    "TowerLashingPoints.3dm",
                    layerContext,
                    out lashingBlockDefinition,
                    out var resolveError))
            {
                return CargoLashingStepResult.Fail(resolveError);
            }

            // Several selected instances can share one definition, so definitions are tracked by
            // index and rewritten only once. A failure returns immediately, and definitions
            // rewritten earlier in the loop stay changed.
            var visitedDefinitions = new HashSet<int>();
            int updatedDefinitionCount = 0;
            int insertedBlockCount = 0;
            foreach (var rhinoObject in targetInstances)
            {
                var definition = rhinoObject.InstanceDefinition;
                if (definition == null || !visitedDefinitions.Add(definition.Index))
                {
                    continue;
                }

                var result = UpsertLashingPointsOnDefinition(context.Doc, definition, layerContext, selectedLashingNumber, lashingBlockDefinition);
                if (!result.success)
                {
                    return CargoLashingStepResult.Fail($"Tower definition '{definition.Name}': {result.message}");
                }

                updatedDefinitionCount++;
                insertedBlockCount += result.insertedLashingBlocks;
            }

            if (clearPoints)
            {
                return CargoLashingStepResult.Ok($"Cleared lashing points for {updatedDefinitionCount} tower definition(s).");
            }

            return CargoLashingStepResult.Ok($"Created/updated lashing points and inserted {insertedBlockCount} lashing block(s) for {updatedDefinitionCount} tower definition(s).");
        }

        /// <summary>
        /// Keeps only the validated target instances that the cargo service accepts as tower
        /// sections.
        /// </summary>
        private static List<InstanceObject> ResolveTowerInstances(CargoLashingWorkflowContext context)
        {
            return context.ValidateTargetInstances()
                .Where(item => context.CargoService.IsValidCargoByType(context.Doc, item, CargoType.TowerSection))
                .ToList();
        }

        /// <summary>
        /// Builds the new lashing objects for one definition and writes them into it. The result
        /// carries a success flag, an error message and the number of blocks created.
        /// </summary>
        private static (bool success, string message, int insertedLashingBlocks) UpsertLashingPointsOnDefinition(
            RhinoDoc doc,
            InstanceDefinition definition,
            LashingContext layerContext,
            int selectedLashingNumber,
            InstanceDefinition lashingBlockDefinition)
        {
            var insertedDefinitionObjects = new List<DefinitionObjectData>();
            int insertedLashingBlocks = 0;
            if (selectedLashingNumber != ZeroLashingPoints)
            {
                // Null here means the definition did not contain exactly one AftOD and one FwdOD
                // circle.
                var faceCircles = FindTowerAftFaceCircles(definition);
                if (faceCircles == null || faceCircles.Count == 0)
                {
                    return (false, "Could not find valid OD circles to place lashing points.", 0);
                }

                // Aft or forward placement is decided by position, not by name: a circle whose
                // center X is below the mean is aft. For example, centers at X=0 and X=30 give a
                // mean of 15, so the circle at 0 is aft. If both share the same X, neither counts
                // as aft.
                double averageX = faceCircles.Average(face => face.Circle.Center.X);
                double towerLeanAngle = ResolveTowerLeanAngle(faceCircles);
                for (int faceIndex = 0; faceIndex < faceCircles.Count; faceIndex++)
                {
                    var faceCircle = faceCircles[faceIndex];
                    var faceSuffixName = BuildFaceSuffix(faceCircle, faceIndex);
                    var insertedPointDefinitions = BuildLashingGeometryForSurfaces(
                        faceCircle.Circle,
                        isAftCircle: averageX > faceCircle.Circle.Center.X,
                        leanAngleRad: towerLeanAngle,
                        layerContext,
                        selectedLashingNumber,
                        lashingBlockDefinition,
                        faceSuffixName,
                        out int insertedBlocksForFace);
                    insertedLashingBlocks += insertedBlocksForFace;
                    insertedDefinitionObjects.AddRange(insertedPointDefinitions);
                }

                // Reached only when every circle failed the anchor checks, for instance with a
                // zero radius. In that case the definition is left unchanged instead of being
                // stripped.
                if (insertedDefinitionObjects.Count == 0)
                {
                    return (false, "No lashing points were generated from tower geometry.", 0);
                }
            }

            // With a count of zero the addition list is empty, so this call only removes the old
            // lashing objects.
            if (!TryReplaceDefinitionGeometry(doc, definition, insertedDefinitionObjects, out var message))
            {
                return (false, message, 0);
            }

            return (true, null, insertedLashingBlocks);
        }

        /// <summary>
        /// Gives "aft_" or "fwd_" for recognised circle names, otherwise a one-based fallback such
        /// as "face2_" for index 1.
        /// </summary>
        private static string BuildFaceSuffix(NamedCircle circle, int faceIndex)
        {
            return ResolveTowerFaceSuffix(circle?.Name) ?? $"face{faceIndex + 1}_";
        }

        private static bool IsSupportedLashingCount(int selectedLashingNumber)
        {
            return selectedLashingNumber == ZeroLashingPoints ||
                   selectedLashingNumber == TwoLashingPoints ||
                   selectedLashingNumber == FourLashingPoints;
        }

        /// <summary>
        /// Collects the block references for one circle across all angles of the chosen set and
        /// reports how many were created through insertedBlockCount.
        /// </summary>
        private static List<DefinitionObjectData> BuildLashingGeometryForSurfaces(
            Circle circle,
            bool isAftCircle,
            double leanAngleRad,
            LashingContext layerContext,
            int selectedLashingNumber,
            InstanceDefinition lashingBlockDefinition,
            string faceSuffixName,
            out int insertedBlockCount)
        {
            insertedBlockCount = 0;
            var angleSets = selectedLashingNumber == FourLashingPoints
                ? FourLashingAngleSets
                : TwoLashingAngleSets;

            var collector = new List<DefinitionObjectData>(angleSets.Sum(set => set.suffixes.Length * 2));
            foreach (var (angleDeg, suffixes) in angleSets)
            {
                insertedBlockCount += AddPointsAndLashingBlocksForAngle(
                    circle,
                    isAftCircle,
                    angleDeg,
                    suffixes,
                    faceSuffixName,
                    leanAngleRad,
                    layerContext,
                    lashingBlockDefinition,
                    collector);
            }
            return collector;
        }

        /// <summary>
        /// Adds up to two blocks for one angle, one per anchor, and returns how many were added. If
        /// the circle fails the anchor checks, it returns 0 and adds nothing.
        /// </summary>
        private static int AddPointsAndLashingBlocksForAngle(
            Circle circle,
            bool isAftCircle,
            double angleDeg,
            string[] suffixes,
            string faceSuffixName,
            double leanAngleRad,
            LashingContext layerContext,
            InstanceDefinition lashingBlockDefinition,
            ICollection<DefinitionObjectData> collector)
        {
            if (!TryBuildAnchorPoints(circle, angleDeg, out var anchorPoints))
            {
                return 0;
            }

            int blocksInserted = 0;
            // Caps the loop at the shorter of the anchors and the suffixes, so neither array is
            // indexed past its end.
            int suffixCount = Math.Min(anchorPoints.Count, suffixes.Length);
            for (int i = 0; i < suffixCount; i++)
            {
                // For example, the aft face with suffix "a" gives the name
                // "LashingBlock_LashingPoint_aft_a".
                var suffix = $"{faceSuffixName}{suffixes[i]}";
                var point = anchorPoints[i];
                // The second anchor of each pair sits at the negative in-plane X side of the
                // circle, so its block is mirrored to face the other way.
                bool isMirroredAnchor = i % 2 == 1;
                collector.Add(CreateLashingBlockDefinitionObject(
                    point,
                    isAftCircle,
                    $"{BlockNamePrefix}LashingPoint_{suffix}",
                    layerContext.LashingSystem,
                    lashingBlockDefinition,
                    leanAngleRad,
                    isMirroredAnchor));
                blocksInserted++;
            }

            return blocksInserted;
        }

        /// <summary>
        /// Builds one block reference in the coordinates of the tower definition. Rhino applies the
        /// right-hand factor of a product first, so the order is: translate to the anchor with the
        /// X offset, then mirror, then rotate by the lean.
        /// </summary>
        private static DefinitionObjectData CreateLashingBlockDefinitionObject(
            Point3d location,
            bool isAftCircle,
            string name,
            int lashingSystemLayerIndex,
            InstanceDefinition lashingBlockDefinition,
            double leanAngleRad,
            bool isMirroredAnchor)
        {
            var attributes = CreateManagedObjectAttributes(name, lashingSystemLayerIndex);
            var transform = isAftCircle
                ? Transform.Translation(location - new Point3d(TowerLashingXSpan / 2.0, 0, 0))
                : Transform.Translation(location - new Point3d(-TowerLashingXSpan / 2.0, 0, 0));

            if (isMirroredAnchor)
            {
                // The mirror plane passes through the anchor with Y as its normal, so the Y
                // direction is flipped about the anchor.
                var mirrorPlane = new Plane(location, Vector3d.YAxis);
                transform = Transform.Mirror(mirrorPlane) * transform;
            }

            // Follow the tower's lean: rotate about the Y axis, pivoting at the anchor location.
            var rotationToApply = Transform.Rotation(
                leanAngleRad,
                Vector3d.YAxis,
                location);
            // With no lean angle the rotation is the identity and is skipped.
            if (rotationToApply.IsValid && !rotationToApply.IsIdentity)
            {
                transform = rotationToApply * transform;
            }

            return new DefinitionObjectData(
                new InstanceReferenceGeometry(lashingBlockDefinition.Id, transform),
                attributes);
        }

        /// <summary>
        /// Tags every created object with ObjectSourceKey, which IsLashingObject matches on the
        /// next run. Because of this, rerunning the step replaces the blocks instead of piling them
        /// up.
        /// </summary>
        private static ObjectAttributes CreateManagedObjectAttributes(string name, int lashingLayerIndex)
        {
            var attributes = new ObjectAttributes
            {
                Name = name,
            };

            // A negative layer index leaves the default layer in place.
            if (lashingLayerIndex >= 0)
            {
                attributes.LayerIndex = lashingLayerIndex;
            }

            attributes.SetUserString("ObjectSourceKey", "CreateLashingPointsStep");

            return attributes;
        }

        /// <summary>
        /// Returns two points on the circle at the given angle, mirrored across the plane's Y axis.
        /// For radius 2 at 45°, the plane coordinates are about (1.414, 1.414) and (-1.414, 1.414).
        /// At 55° they are about (1.147, 1.638) and (-1.147, 1.638).
        /// </summary>
        private static bool TryBuildAnchorPoints(Circle circle, double angleDeg, out IReadOnlyList<Point3d> anchorPoints)
        {
            anchorPoints = Array.Empty<Point3d>();
            if (!circle.IsValid)
            {
                return false;
            }

            var plane = circle.Plane;
            if (!plane.IsValid)
            {
                return false;
            }

            var radius = circle.Radius;
            // A circle with a near-zero radius would put both anchors on its center, so it is
            // rejected.
            if (radius <= RhinoMath.ZeroTolerance)
            {
                return false;
            }

            var angle = RhinoMath.ToRadians(angleDeg);
            var cosine = radius * Math.Cos(angle);
            var sine = radius * Math.Sin(angle);

            var first = plane.PointAt(cosine, sine, 0.0);
            var second = plane.PointAt(-cosine, sine, 0.0);
            anchorPoints = new List<Point3d> { first, second };
            return true;
        }

        /// <summary>
        /// Takes the lean from the first circle that carries one. Since the circles are sorted aft
        /// first, an AftOD lean wins over a FwdOD lean. Without any lean the result is 0, meaning
        /// no rotation.
        /// </summary>
        private static double ResolveTowerLeanAngle(IReadOnlyList<NamedCircle> faceCircles)
        {
            if (faceCircles == null)
            {
                return 0.0;
            }

            foreach (var circle in faceCircles)
            {
                if (circle?.HasLeanAngle == true)
                {
                    return circle.LeanAngleRadians;
                }
            }

            return 0.0;
        }

        /// <summary>
        /// Returns the AftOD and FwdOD circles sorted aft first, or null unless exactly two were
        /// found. A duplicate name, such as two AftOD circles, therefore also returns null.
        /// </summary>
        private static List<NamedCircle> FindTowerAftFaceCircles(InstanceDefinition definition)
        {
            var circles = new List<NamedCircle>();
            CollectCirclesFromBlockDefinition(definition, Transform.Identity, circles);

            var aftAndFwd = circles
                .Where(c => ResolveTowerFaceSuffix(c.Name) != null)
                .OrderBy(c => ResolveTowerFaceSortOrder(c.Name))
                .ToList();

            if (aftAndFwd.Count != RequiredAftFaceCircleCount)
            {
                return null;
            }

            return aftAndFwd;
        }

        /// <summary>
        /// Matches the two OD names case-insensitively. Any other name gives null, which both
        /// filters circles out and selects the fallback face suffix.
        /// </summary>
        private static string ResolveTowerFaceSuffix(string circleName)
        {
            if (string.Equals(circleName, "AftOD", StringComparison.OrdinalIgnoreCase))
            {
                return "aft_";
            }

            if (string.Equals(circleName, "FwdOD", StringComparison.OrdinalIgnoreCase))
            {
                return "fwd_";
            }

            return null;
        }

        /// <summary>
        /// AftOD sorts first, and every other name sorts after it.
        /// </summary>
        private static int ResolveTowerFaceSortOrder(string circleName)
        {
            return string.Equals(circleName, "AftOD", StringComparison.OrdinalIgnoreCase)
                ? 0
                : 1;
        }

        /// <summary>
        /// Walks a definition and appends every curve that is an exact circle, moved into the
        /// coordinates of the root definition by the accumulated transform.
        /// </summary>
        private static void CollectCirclesFromBlockDefinition(
            InstanceDefinition definition,
            Transform transform,
            ICollection<NamedCircle> circles)
        {
            if (definition == null)
            {
                return;
            }

            var definitionObjects = definition.GetObjects() ?? Array.Empty<RhinoObject>();
            foreach (var rhinoObject in definitionObjects)
            {
                if (rhinoObject == null)
                {
                    continue;
                }

                // The attribute name is preferred, and an empty string stands in when neither name
                // exists.
                var objectName = rhinoObject.Attributes?.Name ?? rhinoObject.Name ?? string.Empty;

                if (rhinoObject.Geometry is Curve curve && curve.TryGetCircle(out var circle))
                {
                    // Moves the circle from this nested definition's space into the root space
                    // before it is stored.
                    circle.Transform(transform);
                    // The lean angle may be stored on the geometry or on its attributes.
                    var leanString = curve.GetUserString("TowerLeanAngleRad")
                                    ?? rhinoObject.Attributes?.GetUserString("TowerLeanAngleRad");
                    bool hasLeanAngle = TryParseLeanAngle(leanString, out var leanRad);
                    circles.Add(new NamedCircle(circle, objectName, leanRad, hasLeanAngle));
                }

                // Only nested instances named exactly "MainCargoGeometry" (case-sensitive) are
                // searched. Their transform is the parent's transform times the instance
                // transform, so deeper levels chain correctly.
                if (rhinoObject is InstanceObject inst && inst.InstanceDefinition != null)
                {
                    if (string.Equals(objectName, "MainCargoGeometry", StringComparison.Ordinal))
                    {
                        var instanceXform = transform * inst.InstanceXform;
                        CollectCirclesFromBlockDefinition(inst.InstanceDefinition, instanceXform, circles);
                    }
                }
            }
        }

        /// <summary>
        /// Null or blank text gives false with 0. Otherwise the text is parsed as an
        /// invariant-culture float in radians.
        /// </summary>
        private static bool TryParseLeanAngle(string value, out double leanAngleRad)
        {
            leanAngleRad = 0.0;
            return value != null
                   && !string.IsNullOrWhiteSpace(value)
                   && ParseUtils.TryParseDoubleInvariant(value, out leanAngleRad, NumberStyles.Float);
        }

        /// <summary>
        /// Rebuilds the definition in one ModifyGeometry call, so every instance of the definition
        /// shows the change. Existing non-lashing objects are copied with their attributes, and
        /// earlier lashing objects are left out so they disappear.
        /// </summary>
        private static bool TryReplaceDefinitionGeometry(
            RhinoDoc doc,
            InstanceDefinition definition,
            IReadOnlyList<DefinitionObjectData> additions,
            out string error)
        {
            error = null;
            if (doc == null || definition == null)
            {
                error = "Document or definition is invalid.";
                return false;
            }

            var geometry = new List<GeometryBase>();
            var attributes = new List<ObjectAttributes>();

            var sourceObjects = definition.GetObjects() ?? Array.Empty<RhinoObject>();
            foreach (var rhinoObject in sourceObjects)
            {
                if (rhinoObject?.Geometry == null || IsLashingObject(rhinoObject))
                {
                    continue;
                }

                geometry.Add(rhinoObject.Geometry.Duplicate());
                attributes.Add(rhinoObject.Attributes?.Duplicate() ?? new ObjectAttributes());
            }

            // New items are added after the kept objects. Their geometry is used as built, while
            // their attributes are copied.
            foreach (var item in additions)
            {
                if (item?.Geometry == null)
                {
                    continue;
                }

                var itemAttributes = item.Attributes?.Duplicate() ?? new ObjectAttributes();
                geometry.Add(item.Geometry);
                attributes.Add(itemAttributes);
            }

            var index = definition.Index;
            var succeeded = doc.InstanceDefinitions.ModifyGeometry(index, geometry, attributes);
            if (!succeeded)
            {
                error = "Failed to update block definition geometry.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// An object counts as lashing only if its ObjectSourceKey user string exactly equals this
        /// step's key.
        /// </summary>
        private static bool IsLashingObject(RhinoObject rhinoObject)
        {
            if (rhinoObject?.Geometry == null)
            {
                return false;
            }

            var sourceKey = rhinoObject.Attributes?.GetUserString("ObjectSourceKey");
            return string.Equals(sourceKey, "CreateLashingPointsStep", StringComparison.Ordinal);
        }

        /// <summary>
        /// A circle in root definition coordinates with its object name and optional lean.
        /// HasLeanAngle tells a real zero lean apart from a missing one.
        /// </summary>
        private sealed class NamedCircle
        {
            public NamedCircle(Circle circle, string name, double leanAngleRadians, bool hasLeanAngle)
            {
                Circle = circle;
                Name = name ?? string.Empty;
                LeanAngleRadians = leanAngleRadians;
                HasLeanAngle = hasLeanAngle;
            }

            public Circle Circle { get; }

            public string Name { get; }

            public double LeanAngleRadians { get; }

            public bool HasLeanAngle { get; }
        }

        /// <summary>
        /// Pairs one geometry with its attributes, which stay aligned index by index when passed to
        /// ModifyGeometry.
        /// </summary>
        private sealed class DefinitionObjectData
        {
            public DefinitionObjectData(GeometryBase geometry, ObjectAttributes attributes)
            {
                Geometry = geometry;
                Attributes = attributes;
            }

            public GeometryBase Geometry { get; }

            public ObjectAttributes Attributes { get; }
        }
    }
}
