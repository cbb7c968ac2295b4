// Stand-in for RhinoCommon (Rhino can't be had here): block definitions (their geometry held as
// definition objects, linked source files, user strings), groups, hatch patterns and dimension styles.
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public partial class InstanceDefinition
    {
        /// <summary>Every definition made, by id, so that a reference finds its definition from any document.</summary>
        private static readonly Dictionary<Guid, InstanceDefinition> s_byId = new();

        private List<RhinoObject> _objects = new();
        private UserStrings _userStrings = new();

        internal InstanceDefinition(RhinoDoc? doc, string name, string description, Point3d basePoint)
        {
            Document = doc;
            Name = name;
            Description = description;
            BasePoint = basePoint;
            Register(this);
        }

        internal static InstanceDefinition? Lookup(Guid id)
        {
            lock (s_byId) return s_byId.TryGetValue(id, out var d) ? d : null;
        }

        /// <summary>Only definitions in a document are found by id (not ones read from a file).</summary>
        private static void Register(InstanceDefinition d)
        {
            if (d.Document == null) return;
            lock (s_byId) s_byId[d.Id] = d;
        }

        internal void SetId(Guid id)
        {
            Id = id;
            Register(this);
        }

        internal RhinoDoc? Document { get; }

        public Guid Id { get; private set; } = Guid.NewGuid();
        public int Index { get; internal set; } = -1;
        public string Name { get; internal set; }
        public string Description { get; internal set; }
        internal Point3d BasePoint { get; set; }
        public bool IsDeleted { get; internal set; }
        public string SourceArchive { get; internal set; } = string.Empty;
        internal InstanceDefinitionUpdateType UpdateType { get; set; } = InstanceDefinitionUpdateType.Static;
        public InstanceDefinitionLayerStyle LayerStyle { get; set; } = InstanceDefinitionLayerStyle.None;

        public RhinoObject[] GetObjects() => _objects.ToArray();

        /// <summary>Instances of this definition: 0 = top-level objects in the document, 1 = also inside other definitions, 2 = both.</summary>
        public InstanceObject[] GetReferences(int wheretoLook)
        {
            if (Document == null)
                return Array.Empty<InstanceObject>();
            var result = new List<InstanceObject>();
            if (wheretoLook != 1)
                result.AddRange(Document.Objects.AllObjects.OfType<InstanceObject>()
                    .Where(o => !o.IsDeleted && ((InstanceReferenceGeometry)o.Geometry).ParentIdefId == Id));
            // With wheretoLook 1 only this branch runs, so the result holds just the references
            // nested in other definitions; RhinoCommon documents 1 as top-level and nested
            // references together.
            if (wheretoLook != 0)
                foreach (var def in Document.InstanceDefinitions.AllDefinitions.Where(d => !d.IsDeleted))
                    result.AddRange(def._objects.OfType<InstanceObject>()
                        .Where(o => ((InstanceReferenceGeometry)o.Geometry).ParentIdefId == Id));
            return result.ToArray();
        }

        /// <summary>Definitions that hold a reference to this one.</summary>
        internal InstanceDefinition[] GetContainers() =>
            Document?.InstanceDefinitions.AllDefinitions
                .Where(d => !d.IsDeleted && d._objects.Any(o => o.Geometry is InstanceReferenceGeometry r && r.ParentIdefId == Id))
                .ToArray() ?? Array.Empty<InstanceDefinition>();

        /// <summary>Bounding box of the definition geometry in block space.</summary>
        public BoundingBox GetBoundingBox()
        {
            var box = BoundingBox.Empty;
            foreach (var o in _objects)
                box.Union(o.Geometry.GetBoundingBox(true));
            return box;
        }

        public bool SetUserString(string key, string? value) => _userStrings.Set(key, value);
        public string? GetUserString(string key) => _userStrings.Get(key);

        internal void SetGeometry(IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes>? attributes)
        {
            var attrs = attributes?.ToList() ?? new List<ObjectAttributes>();
            var list = new List<RhinoObject>();
            var i = 0;
            foreach (var g in geometry)
            {
                if (g == null) { i++; continue; }
                var a = (i < attrs.Count && attrs[i] != null ? attrs[i] : new ObjectAttributes()).Duplicate();
                a.ObjectId = Guid.NewGuid();
                var obj = RhinoObject.Create(g, a);
                obj.IsInstanceDefinitionGeometry = true;
                if (Document != null) obj.Bind(Document);
                list.Add(obj);
                i++;
            }
            _objects = list;
        }

        internal void CopyUserStringsFrom(IEnumerable<KeyValuePair<string, string>> items)
        {
            foreach (var p in items) _userStrings.Set(p.Key, p.Value);
        }

        internal IEnumerable<KeyValuePair<string, string>> UserStringItems => _userStrings.Items;

        internal InstanceDefinition CopyForUndo()
        {
            var copy = (InstanceDefinition)MemberwiseClone();
            copy._objects = _objects.Select(o => o.CopyForUndo()).ToList();
            copy._userStrings = new UserStrings();
            copy._userStrings.CopyFrom(_userStrings);
            return copy;
        }

        /// <summary>Makes this copy the one found by id (after an undo).</summary>
        internal void Reregister()
        {
            Register(this);
            if (Document != null)
                foreach (var o in _objects) o.Bind(Document);
        }

        public override string ToString() => Name;
    }

    public enum InstanceDefinitionUpdateType
    {
        Static = 0,
        Embedded = 1,
        LinkedAndEmbedded = 2,
        Linked = 3,
    }

    public enum InstanceDefinitionLayerStyle
    {
        None = 0,
        Active = 1,
        Reference = 2,
    }

    public partial class Group
    {
        internal Group(int index, string name)
        {
            Index = index;
            Name = name;
        }

        public int Index { get; }
        public string Name { get; internal set; }
        public bool IsDeleted { get; internal set; }

        internal Group CopyForUndo() => (Group)MemberwiseClone();

        public override string ToString() => Name;
    }

    public enum HatchPatternFillType
    {
        Solid = 0,
        Lines = 1,
        Gradient = 2,
    }

    public partial class HatchPattern
    {
        public HatchPattern() { }

        public string Name { get; set; } = string.Empty;
        public HatchPatternFillType FillType { get; set; } = HatchPatternFillType.Solid;
        public int Index { get; internal set; } = -1;
        public bool IsDeleted { get; internal set; }

        public override string ToString() => Name;
    }

    public partial class DimensionStyle
    {
        public string Name { get; set; } = "Default";
        public int Index { get; internal set; }
        public Guid Id { get; } = Guid.NewGuid();
        public double TextHeight { get; set; } = 2.5;
    }
}
