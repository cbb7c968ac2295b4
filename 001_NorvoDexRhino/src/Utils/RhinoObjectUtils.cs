using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Globalization;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Utils;

namespace NorvoDex.Rhino.Utils
{
    /// <summary>
    /// Rhino-specific object utilities.
    /// </summary>
    public static class RhinoObjectUtils
    {
        /// <summary>
        /// Validates whether an object's center of gravity is within the specified bounding box.
        /// </summary>
        /// <param name="rhinoObject">The Rhino object to validate.</param>
        /// <param name="minPoint">Minimum point of the bounding box.</param>
        /// <param name="maxPoint">Maximum point of the bounding box.</param>
        /// <param name="worldCog">Optional pre-computed world COG.</param>
        /// <returns>True if the object is onboard, false otherwise.</returns>
        public static bool ValidateObjectsOnboard(
            this RhinoObject rhinoObject,
            Point3d minPoint,
            Point3d maxPoint,
            Point3d? worldCog = null)
        {
            // Only applicable to instance blocks; ignore other objects
            if (!(rhinoObject is InstanceObject))
                return false;

            // Compute world-space COG from the block's COG and current instance transform
            var cogWorld = (worldCog != null && worldCog.Value != Point3d.Unset)
                ? worldCog.Value
                : GetWorldCog(rhinoObject);

            // Unset means neither a stored COG nor a valid bounding box was found; such objects
            // count as not onboard.
            if (cogWorld == Point3d.Unset)
                return false; // skip if no valid COG

            // Check that the COG lies within bounds
            return cogWorld.X >= minPoint.X && cogWorld.X <= maxPoint.X
                && cogWorld.Y >= minPoint.Y && cogWorld.Y <= maxPoint.Y
                && cogWorld.Z >= minPoint.Z && cogWorld.Z <= maxPoint.Z;
        }

        /// <summary>
        /// Gets the world bounding box for a Rhino document object.
        /// </summary>
        /// <param name="documentObject">The document object.</param>
        /// <param name="skipTextEntity">Whether to skip text entities (annotations, text dots).</param>
        /// <param name="skipHidden">Whether to skip hidden objects.</param>
        /// <returns>The world bounding box of the object.</returns>
        public static BoundingBox GetWorldBoundingBox(this RhinoObject documentObject, bool skipTextEntity = false, bool skipHidden = false)
        {
            // The identity transform keeps the box in world coordinates; nested blocks are still
            // transformed through their own instance transforms.
            return GetBoundingBoxInTargetCoordinates(documentObject, Transform.Identity, skipTextEntity, skipHidden);
        }

        /// <summary>
        /// Gets the bounding box of an object transformed into target coordinates.
        /// </summary>
        /// <param name="obj">The object to get the bounding box for.</param>
        /// <param name="parentToTarget">Transform from parent coordinates to target coordinates.</param>
        /// <param name="skipTextEntity">Whether to skip text entities.</param>
        /// <param name="skipHidden">Whether to skip hidden objects.</param>
        /// <returns>The transformed bounding box of the object.</returns>
        public static BoundingBox GetBoundingBoxInTargetCoordinates(this RhinoObject obj, Transform parentToTarget, bool skipTextEntity = false, bool skipHidden = false)
        {
            // Skipped objects yield an empty box, which callers can tell apart by its IsValid
            // being false.
            if (ShouldSkipBoundingBoxObject(obj, skipTextEntity, skipHidden))
                return BoundingBox.Empty;

            if (obj is InstanceObject instanceObject && instanceObject.InstanceDefinition != null)
            {
                // The parent transform is applied last, so the child geometry goes through this
                // instance's transform first and then through every enclosing block's.
                var instanceToTarget = parentToTarget * instanceObject.InstanceXform;
                var union = BoundingBox.Empty;

                // Nested block definitions recurse with the combined transform, so deep nesting
                // ends up in target coordinates.
                foreach (var child in instanceObject.InstanceDefinition.GetObjects() ?? Array.Empty<RhinoObject>())
                {
                    var childBBox = GetBoundingBoxInTargetCoordinates(child, instanceToTarget, skipTextEntity, skipHidden);
                    // Invalid child boxes, from skipped or empty children, are left out so they do
                    // not spread the union toward the origin.
                    if (childBBox.IsValid)
                        AddToUnion(ref union, childBBox);
                }

                // A block whose children are all skipped returns an empty, invalid box.
                return union;
            }

            // Passing the transform to the geometry gives a box fitted to the transformed shape,
            // not a transformed axis-aligned box.
            return obj.Geometry.GetBoundingBox(parentToTarget);
        }

        private static bool ShouldSkipBoundingBoxObject(RhinoObject obj, bool skipTextEntity, bool skipHidden)
        {
            // Objects without geometry are always skipped, whatever the flags say.
            if (obj?.Geometry == null)
                return true;

            if (skipHidden && !obj.Attributes.Visible)
                return true;

            // Annotations and text dots are excluded only on request, since labels would otherwise
            // widen the box.
            return skipTextEntity && (obj.Geometry is AnnotationBase || obj.Geometry is TextDot);
        }

        private static void AddToUnion(ref BoundingBox union, BoundingBox boundingBox)
        {
            // Unioning into an empty box would pull in its invalid extents, so the first valid box
            // is taken as it is.
            if (union.IsValid)
                union.Union(boundingBox);
            else
                union = boundingBox;
        }

        /// <summary>
        /// Gets the local COG from a block instance, reading from user data "Cog" property if available.
        /// </summary>
        /// <param name="root">The block instance.</param>
        /// <returns>The local COG in meters, or Unset if not available.</returns>
        public static Point3d GetLocalCog(RhinoObject root)
        {
            // Only block instances carry a COG.
            if (!(root is InstanceObject))
                return Point3d.Unset;

            // Prefer user-specified COG saved on the block instance (meters)
            var cogStr = GetString(root, "Cog");

            // A missing or blank "Cog" gives Unset, which makes GetWorldCog fall back to the
            // bounding box centre.
            if (string.IsNullOrEmpty(cogStr))
                return Point3d.Unset;

            // Expected form is "x,y,z" in metres with invariant decimals, for example
            // "1.5,0,2.25"; empty pieces are dropped, so "1.5,,2" has only two parts.
            var parts = cogStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // Fewer than three parts make the index throw; that is caught below and the method
            // returns Unset.
            try
            {
                if (ParseUtils.TryParseDoubleInvariant(
                        parts[0].Trim(), out var xM,
                        NumberStyles.Float)
                    && ParseUtils.TryParseDoubleInvariant(
                        parts[1].Trim(), out var yM,
                        NumberStyles.Float)
                    && ParseUtils.TryParseDoubleInvariant(
                        parts[2].Trim(), out var zM,
                        NumberStyles.Float))
                {
                    return new Point3d(
                        xM,
                        yM,
                        zM);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Block instance got defined COG with invalid format: {cogStr}", ex);
            }

            return Point3d.Unset;
        }

        /// <summary>
        /// Gets the world COG (Center of Gravity) from a block instance.
        /// </summary>
        /// <param name="root">The block instance.</param>
        /// <returns>The world COG in millimeters, or Unset if not available.</returns>
        public static Point3d GetWorldCog(this RhinoObject root)
        {
            // Non-block objects have no COG, so the result is Unset.
            if (!(root is InstanceObject instanceObject))
                return Point3d.Unset;

            var localCog = GetLocalCog(root);
            if (localCog != Point3d.Unset)
            {
                // The stored COG is in metres and the model in millimetres, so 1.5 m becomes 1500
                // before the block transform is applied.
                var worldCog = new Point3d(
                    localCog.X.MetersToMillimeters(),
                    localCog.Y.MetersToMillimeters(),
                    localCog.Z.MetersToMillimeters());

                var transform = instanceObject.InstanceXform;
                // The identity check only skips a transform that would leave the point where it
                // is.
                if (!transform.IsIdentity)
                    worldCog.Transform(transform);

                return worldCog;
            }

            // Fall back to bounding box center
            var bbox = GetWorldBoundingBox(root, true);
            return bbox.IsValid ? bbox.Center : Point3d.Unset;
        }

        /// <summary>
        /// Heading is the angle in the XY plane of the block's transformed local X axis, for
        /// example 90 when it points along world +Y.
        /// </summary>
        public static double GetLocalXAxisHeadingDegrees(RhinoObject rhinoObject)
        {
            if (rhinoObject is not InstanceObject instance)
                return 0.0;

            var xAxis = Vector3d.XAxis;
            var transform = instance.InstanceXform;
            if (!transform.IsIdentity)
                xAxis.Transform(transform);

            // An X axis pointing straight up or down has no horizontal direction; 0 is returned in
            // that case.
            if (xAxis.X.IsZero() && xAxis.Y.IsZero())
                return 0.0;

            return Math.Atan2(xAxis.Y, xAxis.X).RadiansToAngle();
        }

        public static string GetObjectName(this RhinoObject rhinoObject)
        {
            if (rhinoObject == null)
                return string.Empty;
            // The attribute name is preferred; an empty string is returned instead of null.
            return rhinoObject.Attributes?.Name ?? rhinoObject.Name ?? string.Empty;
        }

        /// <summary>
        /// Gets a string value from a Rhino object's user attributes.
        /// </summary>
        /// <param name="obj">The Rhino object.</param>
        /// <param name="key">The key to look up.</param>
        /// <param name="defaultValue">Default value if key not found.</param>
        /// <returns>The value or default.</returns>
        public static string GetString(this RhinoObject obj, string key, string defaultValue = "")
        {
            if (obj?.Attributes == null)
                return defaultValue;

            var str = obj.Attributes.GetUserString(key);
            // A blank stored value is treated as missing and gives the default.
            return string.IsNullOrWhiteSpace(str) ? defaultValue : str;
        }

        /// <summary>
        /// Gets an integer value from a Rhino object's user attributes.
        /// </summary>
        public static int GetInt(this RhinoObject obj, string key, int defaultValue = int.MinValue)
        {
            if (obj?.Attributes == null)
                return defaultValue;

            var str = obj.Attributes.GetUserString(key);
            return ParseUtils.ParseIntInvariantOrDefault(str, defaultValue);
        }

        /// <summary>
        /// Gets a double value from a Rhino object's user attributes.
        /// </summary>
        public static double GetDouble(this RhinoObject obj, string key, double defaultValue = double.MinValue)
        {
            if (obj?.Attributes == null)
                return defaultValue;

            var str = obj.Attributes.GetUserString(key);
            return ParseUtils.ParseDoubleInvariantOrDefault(str, defaultValue);
        }

        /// <summary>
        /// Gets a Guid value from a Rhino object's user attributes.
        /// </summary>
        public static Guid GetGuid(this RhinoObject obj, string key)
        {
            if (obj?.Attributes == null)
                return Guid.Empty;

            var str = obj.Attributes.GetUserString(key);
            // A missing or malformed value gives Guid.Empty, the same as no object.
            return Guid.TryParse(str, out var guid) ? guid : Guid.Empty;
        }

        /// <summary>
        /// Gets a boolean value from a Rhino object's user attributes.
        /// </summary>
        public static bool GetBool(RhinoObject obj, string key, bool defaultValue = false)
        {
            if (obj?.Attributes == null)
                return defaultValue;

            var str = obj.Attributes.GetUserString(key);
            if (bool.TryParse(str, out var result))
                return result;

            // These checks handle the same strings bool.TryParse already accepts; any other text
            // falls back to the default.
            if (string.Equals(str, "true", StringComparison.OrdinalIgnoreCase))
                return true;

            if (string.Equals(str, "false", StringComparison.OrdinalIgnoreCase))
                return false;

            return defaultValue;
        }

        /// <summary>
        /// Selects an object by its GUID.
        /// </summary>
        public static void SelectObject(RhinoDoc doc, Guid id)
        {
            if (doc == null || id == Guid.Empty) return;
            var obj = doc.Objects.FindId(id);
            if (obj == null) return;
            // IsSelected returns a count and not a bool; selecting only when it is zero or less
            // leaves an existing selection as it is.
            if (obj.IsSelected(false) <= 0)
                obj.Select(true);
        }

        /// <summary>
        /// Deselects an object by its GUID.
        /// </summary>
        public static void DeselectObject(RhinoDoc doc, Guid id)
        {
            if (doc == null || id == Guid.Empty) return;
            var obj = doc.Objects.FindId(id);
            if (obj == null) return;
            if (obj.IsSelected(false) > 0)
                obj.Select(false);
        }
    }
}
