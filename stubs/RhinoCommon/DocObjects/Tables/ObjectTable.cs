// Stand-in for RhinoCommon (Rhino can't be had here): the document's object table. Adding,
// finding, transforming, deleting, attribute edits, user-string and group searches and selection
// are done for real on the in-memory objects.
using System.Collections;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    public partial class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc _doc;
        private List<RhinoObject> _objects = new();
        private uint _nextSerial = 1;

        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        public RhinoDoc Document => _doc;

        /// <summary>Every object, deleted ones included.</summary>
        internal IEnumerable<RhinoObject> AllObjects => _objects;

        public int Count => _objects.Count(o => !o.IsDeleted);

        public IEnumerator<RhinoObject> GetEnumerator() =>
            _objects.Where(o => !o.IsDeleted).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // ---- adding ---------------------------------------------------------------------------

        public Guid Add(GeometryBase geometry, ObjectAttributes? attributes)
        {
            if (geometry == null)
                return Guid.Empty;
            return AddObject(geometry, attributes)?.Id ?? Guid.Empty;
        }

        internal RhinoObject? AddObject(GeometryBase geometry, ObjectAttributes? attributes)
        {
            var attrs = attributes?.Duplicate() ?? new ObjectAttributes { LayerIndex = _doc.Layers.CurrentLayerIndex };
            if (attrs.ObjectId == Guid.Empty || FindId(attrs.ObjectId) != null)
                attrs.ObjectId = Guid.NewGuid();
            if (_doc.Layers.FindIndex(attrs.LayerIndex) == null)
                attrs.LayerIndex = _doc.Layers.CurrentLayerIndex;
            var obj = RhinoObject.Create(geometry, attrs);
            obj.RuntimeSerialNumber = _nextSerial++;
            obj.Bind(_doc);
            _objects.Add(obj);
            _doc.Modified = true;
            return obj;
        }

        public Guid AddPoint(Point3d point, ObjectAttributes? attributes) => Add(new Point(point), attributes);

        public Guid AddLine(Point3d from, Point3d to, ObjectAttributes? attributes) => Add(new LineCurve(from, to), attributes);
        public Guid AddLine(Line line) => AddLine(line.From, line.To, null);
        public Guid AddLine(Line line, ObjectAttributes? attributes) => AddLine(line.From, line.To, attributes);

        public Guid AddCurve(Curve curve, ObjectAttributes? attributes) => curve == null ? Guid.Empty : Add(curve.Duplicate(), attributes);

        public Guid AddBrep(Brep brep, ObjectAttributes? attributes) => brep == null ? Guid.Empty : Add(brep.Duplicate(), attributes);

        public Guid AddText(TextEntity text, ObjectAttributes? attributes) => text == null ? Guid.Empty : Add(text.Duplicate(), attributes);

        public Guid AddTextDot(TextDot dot, ObjectAttributes? attributes) => dot == null ? Guid.Empty : Add(dot.Duplicate(), attributes);

        public Guid AddHatch(Hatch hatch, ObjectAttributes? attributes) => hatch == null ? Guid.Empty : Add(hatch.Duplicate(), attributes);

        public Guid AddClippingPlane(Plane plane, double uMagnitude, double vMagnitude, IEnumerable<Guid> clippedViewportIds, ObjectAttributes? attributes)
        {
            var surface = new ClippingPlaneSurface(plane, uMagnitude, vMagnitude);
            surface.ViewportIds.AddRange(clippedViewportIds ?? Array.Empty<Guid>());
            return Add(surface, attributes);
        }

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform) =>
            AddInstanceObject(instanceDefinitionIndex, instanceXform, null);

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes? attributes)
        {
            var def = _doc.InstanceDefinitions[instanceDefinitionIndex];
            if (def == null || def.IsDeleted || !instanceXform.IsValid)
                return Guid.Empty;
            return Add(new InstanceReferenceGeometry(def.Id, instanceXform), attributes);
        }

        // ---- finding ----------------------------------------------------------------------

        public RhinoObject? FindId(Guid id)
        {
            if (id == Guid.Empty)
                return null;
            foreach (var o in _objects)
                if (o.Id == id && !o.IsDeleted)
                    return o;
            // Block definition geometry is found by its id too.
            return _doc.InstanceDefinitions.AllDefinitions.Where(d => !d.IsDeleted)
                .SelectMany(d => d.GetObjects()).FirstOrDefault(o => o.Id == id);
        }

        public RhinoObject? Find(Guid id) => FindId(id);

        public RhinoObject[] FindByGroup(int groupIndex) =>
            this.Where(o => o.Attributes.GetGroupList()?.Contains(groupIndex) == true).ToArray();

        public RhinoObject[] FindByUserString(string key, string value, bool caseSensitive) =>
            FindByUserString(key, value, caseSensitive, false, true, ObjectType.AnyObject);

        /// <summary>Objects whose attribute (or geometry) user string under key matches value; "*" and "?" are wildcards.</summary>
        public RhinoObject[] FindByUserString(string key, string value, bool caseSensitive, bool searchGeometry, bool searchAttributes, ObjectType filter)
        {
            var cmp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var result = new List<RhinoObject>();
            foreach (var o in this)
            {
                if (filter != ObjectType.AnyObject && (o.ObjectType & filter) == 0)
                    continue;
                string? found = null;
                if (searchAttributes)
                    found = FindKey(o.Attributes.GetUserStrings(), key, cmp);
                if (found == null && searchGeometry)
                    found = FindKey(o.Geometry.GetUserStrings(), key, cmp);
                if (found != null && WildcardMatch(found, value ?? "*", caseSensitive))
                    result.Add(o);
            }
            return result.ToArray();
        }

        private static string? FindKey(System.Collections.Specialized.NameValueCollection strings, string key, StringComparison cmp)
        {
            foreach (string k in strings.AllKeys)
                if (string.Equals(k, key, cmp))
                    return strings[k];
            return null;
        }

        internal static bool WildcardMatch(string text, string pattern, bool caseSensitive)
        {
            if (pattern == "*")
                return true;
            var regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return System.Text.RegularExpressions.Regex.IsMatch(text ?? string.Empty, regex,
                caseSensitive ? System.Text.RegularExpressions.RegexOptions.None : System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) =>
            this.Where(o => typeFilter == ObjectType.AnyObject || (o.ObjectType & typeFilter) != 0).ToList();

        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) => this.Where(settings.Accepts).ToList();

        public IEnumerable<T> GetObjectsByType<T>(ObjectEnumeratorSettings settings) where T : RhinoObject =>
            GetObjectList(settings).OfType<T>().ToList();

        /// <summary>
        /// includeLights and includeGrips are ignored in this stub, unlike RhinoCommon, where they
        /// decide whether selected lights and grips are returned; here every selected live object
        /// is.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
            this.Where(o => o.IsSelected(false) > 0).ToList();

        public BoundingBox BoundingBox
        {
            get
            {
                var box = BoundingBox.Empty;
                foreach (var o in this)
                    box.Union(o.GetBoundingBox(true));
                return box;
            }
        }

        // ---- selection --------------------------------------------------------------------

        public int UnselectAll()
        {
            var n = 0;
            foreach (var o in _objects)
                if (o.IsSelected(false) > 0) { o.SetSelectedQuiet(false); n++; }
            return n;
        }

        // ---- changing ---------------------------------------------------------------------

        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (obj == null || newAttributes == null || obj.IsDeleted)
                return false;
            var live = FindId(obj.Id);
            if (live == null)
                return false;
            var attrs = ReferenceEquals(newAttributes, live.Attributes) ? newAttributes : newAttributes.Duplicate();
            attrs.ObjectId = live.Id;
            live.Attributes = attrs;
            if (!ReferenceEquals(live, obj))
                obj.Attributes = attrs;
            _doc.Modified = true;
            return true;
        }

        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet)
        {
            var o = FindId(objectId);
            return o != null && ModifyAttributes(o, newAttributes, quiet);
        }

        /// <summary>Moves an object (BeforeTransformObjects is raised first); with deleteOriginal false a moved copy is added. Returns the id of the moved object.</summary>
        public Guid Transform(RhinoObject obj, Transform xform, bool deleteOriginal)
        {
            if (obj == null || obj.IsDeleted || !xform.IsValid)
                return Guid.Empty;
            _doc.RaiseBeforeTransform(new[] { obj }, xform, !deleteOriginal);
            var geometry = obj.Geometry.Duplicate();
            if (!geometry.Transform(xform))
                return Guid.Empty;
            if (deleteOriginal)
            {
                obj.SetGeometry(geometry);
                obj.Bind(_doc);
                _doc.Modified = true;
                return obj.Id;
            }
            var attrs = obj.Attributes.Duplicate();
            attrs.ObjectId = Guid.Empty;
            return Add(geometry, attrs);
        }

        public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
        {
            var o = FindId(objectId);
            return o == null ? Guid.Empty : Transform(o, xform, deleteOriginal);
        }

        public Guid Transform(ObjRef objref, Transform xform, bool deleteOriginal) =>
            objref == null ? Guid.Empty : Transform(objref.ObjectId, xform, deleteOriginal);

        /// <summary>Transform with history: the same as Transform here.</summary>

        public bool Replace(Guid objectId, GeometryBase geometry, bool ignoreModes)
        {
            var o = FindId(objectId);
            if (o == null || geometry == null)
                return false;
            if (!ignoreModes && o.IsLocked)
                return false;
            if (RhinoObject.Create(geometry, new ObjectAttributes()).GetType() != o.GetType())
            {
                // A geometry of another kind needs another object kind: swap it in under the same id.
                var swapped = RhinoObject.Create(geometry.Duplicate(), o.Attributes);
                swapped.RuntimeSerialNumber = o.RuntimeSerialNumber;
                swapped.Bind(_doc);
                _objects[_objects.IndexOf(o)] = swapped;
                o.IsDeleted = true;
            }
            else
            {
                o.SetGeometry(geometry.Duplicate());
                o.Bind(_doc);
            }
            _doc.Modified = true;
            return true;
        }

        public bool Delete(RhinoObject obj, bool quiet) => Delete(obj, quiet, false);

        /// <summary>
        /// The ignoreModes argument is ignored in this stub, so locked and hidden objects are
        /// deleted either way; RhinoCommon deletes such objects only when ignoreModes is true.
        /// </summary>
        public bool Delete(RhinoObject obj, bool quiet, bool ignoreModes)
        {
            if (obj == null)
                return false;
            var live = FindId(obj.Id);
            if (live == null || live.IsInstanceDefinitionGeometry)
                return false;
            live.SetSelectedQuiet(false);
            live.IsDeleted = true;
            if (!ReferenceEquals(live, obj))
                obj.IsDeleted = true;
            _doc.Modified = true;
            return true;
        }

        public bool Delete(Guid objectId, bool quiet)
        {
            var o = FindId(objectId);
            return o != null && Delete(o, quiet);
        }

        public int Delete(IEnumerable<Guid> objectIds, bool quiet) => objectIds?.Count(id => Delete(id, quiet)) ?? 0;

        /// <summary>Removes an object for good (no undo).</summary>
        public bool Purge(RhinoObject obj)
        {
            if (obj == null)
                return false;
            return _objects.RemoveAll(o => o.Id == obj.Id) > 0;
        }

        internal void RestoreFrom(IEnumerable<RhinoObject> objects)
        {
            _objects = objects.ToList();
            foreach (var o in _objects)
                o.Bind(_doc);
        }
    }
}

namespace Rhino.DocObjects
{
    using Rhino.DocObjects.Tables;

    /// <summary>Filters for GetObjectList: visible (normal or locked) objects whose name matches NameFilter ("*" and "?" wildcards).</summary>
    public partial class ObjectEnumeratorSettings
    {
        public string? NameFilter { get; set; }

        /// <summary>
        /// Only visibility and NameFilter are checked in this stub, and hidden objects are always
        /// left out; in RhinoCommon further settings, such as ObjectTypeFilter, LockedObjects and
        /// HiddenObjects, also decide what the list holds.
        /// </summary>
        internal bool Accepts(RhinoObject o) =>
            !o.IsHidden && (NameFilter == null || ObjectTable.WildcardMatch(o.Attributes.Name, NameFilter, false));
    }
}
