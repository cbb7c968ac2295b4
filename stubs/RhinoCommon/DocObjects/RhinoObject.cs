// Stand-in for RhinoCommon (Rhino can't be had here): document objects (geometry + attributes),
// selection state and the object kinds the project checks for.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public partial class RhinoObject
    {
        private GeometryBase _geometry;
        private ObjectAttributes _attributes;
        private bool _selected;

        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            _geometry = geometry;
            _attributes = attributes;
            if (_attributes.ObjectId == Guid.Empty)
                _attributes.ObjectId = Guid.NewGuid();
        }

        /// <summary>The kind of object made for a geometry added to a document.</summary>
        internal static RhinoObject Create(GeometryBase geometry, ObjectAttributes attributes) => geometry switch
        {
            InstanceReferenceGeometry => new InstanceObject(geometry, attributes),
            Brep => new BrepObject(geometry, attributes),
            Curve => new CurveObject(geometry, attributes),
            Rhino.Geometry.Point => new PointObject(geometry, attributes),
            TextDot => new TextDotObject(geometry, attributes),
            TextEntity => new TextObject(geometry, attributes),
            Hatch => new HatchObject(geometry, attributes),
            ClippingPlaneSurface => new ClippingPlaneObject(geometry, attributes),
            DetailView => new DetailViewObject(geometry, attributes),
            _ => new RhinoObject(geometry, attributes),
        };

        public RhinoDoc? Document { get; internal set; }
        public Guid Id => _attributes.ObjectId;
        public uint RuntimeSerialNumber { get; internal set; }
        public GeometryBase Geometry => _geometry;
        public ObjectAttributes Attributes
        {
            get => _attributes;
            set => _attributes = value ?? new ObjectAttributes();
        }
        public virtual ObjectType ObjectType => _geometry.ObjectType;
        public string Name => _attributes.Name;
        public bool IsDeleted { get; internal set; }
        public bool IsValid => !IsDeleted && _geometry != null;
        public bool IsInstanceDefinitionGeometry { get; internal set; }
        internal bool IsHidden => _attributes.Mode == ObjectMode.Hidden;
        public bool IsLocked => _attributes.Mode == ObjectMode.Locked;
        public bool Visible => _attributes.Visible && !IsHidden;

        /// <summary>0 = not selected, 2 = selected.</summary>
        public int IsSelected(bool checkSubObjects) => _selected ? 2 : 0;

        public int Select(bool on) => Select(on, true);

        public int Select(bool on, bool syncHighlight)
        {
            // Only a deleted object is refused, and syncHighlight is ignored; RhinoCommon also
            // refuses locked or hidden objects and objects on locked or hidden layers, so here
            // those can be selected.
            if (IsDeleted)
                return 0;
            if (_selected == on)
                return on ? 2 : 0;
            _selected = on;
            return on ? 2 : 0;
        }

        internal void SetSelectedQuiet(bool on) => _selected = on;

        public bool CommitChanges()
        {
            if (Document == null || IsDeleted)
                return false;
            Document.Objects.ModifyAttributes(this, _attributes, true);
            return true;
        }

        public virtual BoundingBox GetBoundingBox(bool accurate) => _geometry.GetBoundingBox(accurate);

        internal void SetGeometry(GeometryBase geometry) => _geometry = geometry;

        internal virtual void Bind(RhinoDoc doc) => Document = doc;

        /// <summary>A copy kept by an undo record; the id stays the same.</summary>
        internal RhinoObject CopyForUndo()
        {
            var copy = Create(_geometry.Duplicate(), _attributes.Duplicate());
            copy.IsDeleted = IsDeleted;
            copy.IsInstanceDefinitionGeometry = IsInstanceDefinitionGeometry;
            copy.RuntimeSerialNumber = RuntimeSerialNumber;
            copy._selected = _selected;
            // A detail's view lives in its viewport, not in its geometry.
            if (copy is DetailViewObject detail)
                detail.Viewport.CopyCameraFrom(((DetailViewObject)this).Viewport);
            return copy;
        }

        public override string ToString() => $"{GetType().Name} {Id}";
    }

    public partial class InstanceObject : RhinoObject
    {
        internal InstanceObject(GeometryBase geometry, ObjectAttributes attributes) : base(geometry, attributes) { }

        private InstanceReferenceGeometry Reference => (InstanceReferenceGeometry)Geometry;

        public override ObjectType ObjectType => ObjectType.InstanceReference;

        public InstanceDefinition? InstanceDefinition =>
            Document?.InstanceDefinitions.FindId(Reference.ParentIdefId) ?? Reference.Definition;

        public Transform InstanceXform => Reference.Xform;

        public Point3d InsertionPoint
        {
            get
            {
                var basePoint = InstanceDefinition?.BasePoint ?? Point3d.Origin;
                basePoint.Transform(InstanceXform);
                return basePoint;
            }
        }

        /// <summary>Bounding box in world: the definition geometry's box moved by the instance transform.</summary>
        public override BoundingBox GetBoundingBox(bool accurate) => Reference.GetBoundingBox(accurate);

        internal override void Bind(RhinoDoc doc)
        {
            base.Bind(doc);
            Reference.Definition = doc.InstanceDefinitions.FindId(Reference.ParentIdefId);
        }
    }

    public partial class BrepObject : RhinoObject
    {
        internal BrepObject(GeometryBase g, ObjectAttributes a) : base(g, a) { }
    }

    public partial class CurveObject : RhinoObject
    {
        internal CurveObject(GeometryBase g, ObjectAttributes a) : base(g, a) { }
    }

    public partial class PointObject : RhinoObject
    {
        internal PointObject(GeometryBase g, ObjectAttributes a) : base(g, a) { }
        public Rhino.Geometry.Point PointGeometry => (Rhino.Geometry.Point)Geometry;
    }

    public partial class TextDotObject : RhinoObject
    {
        internal TextDotObject(GeometryBase g, ObjectAttributes a) : base(g, a) { }
    }

    public partial class TextObject : RhinoObject
    {
        internal TextObject(GeometryBase g, ObjectAttributes a) : base(g, a) { }
    }

    public partial class HatchObject : RhinoObject
    {
        internal HatchObject(GeometryBase g, ObjectAttributes a) : base(g, a) { }
    }

    public partial class ClippingPlaneObject : RhinoObject
    {
        internal ClippingPlaneObject(GeometryBase g, ObjectAttributes a) : base(g, a) { }
    }

    public partial class DetailViewObject : RhinoObject
    {
        internal DetailViewObject(GeometryBase g, ObjectAttributes a) : base(g, a)
        {
            var detail = (DetailView)g;
            Viewport = new Display.RhinoViewport(a.ObjectId, a.Name,
                detail.IsParallelProjection ? Display.DefinedViewportProjection.Top : Display.DefinedViewportProjection.Perspective);
            Viewport.ProjectionChanged = parallel => DetailGeometry.IsParallelProjection = parallel;
        }

        public DetailView DetailGeometry => (DetailView)Geometry;

        public enum ScaleFormat
        {
            Scale_1_X = 0,
            Scale_X_1 = 1,
        }

        /// <summary>The detail's scale as text, e.g. "1 : 650" (one page unit to model units).</summary>
        public bool GetFormattedScale(ScaleFormat format, out string formattedScale)
        {
            var ratio = DetailGeometry.PageToModelRatio;
            if (!(ratio > 0))
            {
                formattedScale = string.Empty;
                return false;
            }
            var value = (1.0 / ratio).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            formattedScale = format == ScaleFormat.Scale_1_X ? "1 : " + value : value + " : 1";
            return true;
        }
        public Display.RhinoViewport Viewport { get; }
        public bool IsActive { get; internal set; }
        /// <summary>
        /// Always returns true without doing anything, whereas in RhinoCommon this call is what
        /// writes changes made to Viewport back to the detail.
        /// </summary>
        public bool CommitViewportChanges() => true;
    }

    public partial class ConstructionPlane
    {
        public Plane Plane { get; set; } = Plane.WorldXY;
        public string Name { get; set; } = string.Empty;
    }

    [Flags]
    public enum ObjectType : uint
    {
        None = 0,
        Point = 1,
        PointSet = 2,
        Curve = 4,
        Surface = 8,
        Brep = 0x10,
        Mesh = 0x20,
        Light = 0x100,
        Annotation = 0x200,
        InstanceDefinition = 0x800,
        InstanceReference = 0x1000,
        TextDot = 0x2000,
        Grip = 0x4000,
        Detail = 0x8000,
        Hatch = 0x10000,
        MorphControl = 0x20000,
        SubD = 0x40000,
        BrepLoop = 0x80000,
        PolysrfFilter = 0x200000,
        EdgeFilter = 0x400000,
        PolyedgeFilter = 0x800000,
        MeshVertex = 0x01000000,
        MeshEdge = 0x02000000,
        MeshFace = 0x04000000,
        Cage = 0x08000000,
        Phantom = 0x10000000,
        ClipPlane = 0x20000000,
        Extrusion = 0x40000000,
        AnyObject = 0xFFFFFFFF,
    }

    public enum ObjectMode
    {
        Normal = 0,
        Hidden = 1,
        Locked = 2,
        InstanceDefinitionObject = 3,
    }

    public enum ObjectColorSource
    {
        ColorFromLayer = 0,
        ColorFromObject = 1,
        ColorFromMaterial = 2,
        ColorFromParent = 3,
    }

    public enum ObjectPlotColorSource
    {
        PlotColorFromLayer = 0,
        PlotColorFromObject = 1,
        PlotColorFromDisplay = 2,
        PlotColorFromParent = 3,
    }

    public enum ObjectPlotWeightSource
    {
        PlotWeightFromLayer = 0,
        PlotWeightFromObject = 1,
        PlotWeightFromParent = 3,
    }

    public enum ObjectLinetypeSource
    {
        LinetypeFromLayer = 0,
        LinetypeFromObject = 1,
        LinetypeFromParent = 3,
    }

    public enum ActiveSpace
    {
        None = 0,
        ModelSpace = 1,
        PageSpace = 2,
    }

    public partial class RhinoTransformObjectsEventArgs : EventArgs
    {
        public RhinoTransformObjectsEventArgs(RhinoObject[] objects, Transform transform, bool copy)
        {
            Objects = objects;
            Transform = transform;
            ObjectsWillBeCopied = copy;
        }
        public RhinoObject[] Objects { get; }
        public Transform Transform { get; }
        public bool ObjectsWillBeCopied { get; }
    }
}
