// Stand-in for RhinoCommon (Rhino can't be had here): views, layout pages and viewports. Nothing
// is drawn; a viewport keeps a simple camera (parallel or perspective) so that screen<->world
// conversions give consistent answers, and a page keeps its size, details and user text.
using System.Drawing;
using Point = System.Drawing.Point;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum DefinedViewportProjection
    {
        None = 0,
        Top = 1,
        Bottom = 2,
        Left = 3,
        Right = 4,
        Front = 5,
        Back = 6,
        Perspective = 7,
    }

    public partial class RhinoView
    {
        internal RhinoView(RhinoDoc doc, RhinoViewport viewport)
        {
            Document = doc;
            MainViewport = viewport;
        }

        public RhinoDoc Document { get; }
        public RhinoViewport MainViewport { get; }
        public virtual RhinoViewport ActiveViewport => MainViewport;
        public bool Closed { get; internal set; }

        /// <summary>
        /// Does nothing in this stub; in Rhino it redraws the view.
        /// </summary>
        public void Redraw() { }

        public bool Close()
        {
            if (Closed)
                return false;
            Closed = true;
            Document.Views.Remove(this);
            return true;
        }

        public override string ToString() => MainViewport.Name;
    }

    public partial class RhinoPageView : RhinoView
    {
        internal RhinoPageView(RhinoDoc doc, Guid id, string pageName, double width, double height)
            : base(doc, new RhinoViewport(id, pageName, DefinedViewportProjection.Top))
        {
            PageWidth = width;
            PageHeight = height;
        }

        public string PageName
        {
            get => MainViewport.Name;
            set => MainViewport.Name = value;
        }

        public int PageNumber { get; set; }
        public double PageWidth { get; set; }
        public double PageHeight { get; set; }
        internal bool PageIsActive { get; private set; } = true;

        private Guid _activeDetailId;

        public override RhinoViewport ActiveViewport =>
            PageIsActive ? MainViewport : GetDetailViews().FirstOrDefault(d => d.Id == _activeDetailId)?.Viewport ?? MainViewport;

        /// <summary>Detail objects in this page's space.</summary>
        public DetailViewObject[] GetDetailViews() =>
            Document.Objects.OfType<DetailViewObject>()
                .Where(d => d.Attributes.Space == ActiveSpace.PageSpace && d.Attributes.ViewportId == MainViewport.Id)
                .ToArray();

        public void SetPageAsActive()
        {
            PageIsActive = true;
            foreach (var d in GetDetailViews()) d.IsActive = false;
        }

        public bool SetActiveDetail(Guid detailId)
        {
            var detail = GetDetailViews().FirstOrDefault(d => d.Id == detailId);
            if (detail == null)
                return false;
            foreach (var d in GetDetailViews()) d.IsActive = ReferenceEquals(d, detail);
            _activeDetailId = detailId;
            PageIsActive = false;
            return true;
        }

        /// <summary>Adds a detail (a rectangle in page space looking at the model).</summary>
        public DetailViewObject? AddDetailView(string title, Point2d corner0, Point2d corner1, DefinedViewportProjection initialProjection)
        {
            var detail = new DetailView(corner0, corner1, initialProjection != DefinedViewportProjection.Perspective);
            var attrs = new ObjectAttributes { Name = title ?? string.Empty, Space = ActiveSpace.PageSpace, ViewportId = MainViewport.Id };
            var obj = Document.Objects.AddObject(detail, attrs) as DetailViewObject;
            obj?.Viewport.SetProjection(initialProjection, title, false);
            return obj;
        }
    }

    public partial class RhinoViewport
    {
        private readonly Dictionary<string, string> _userStrings = new();
        private Plane _constructionPlane = Plane.WorldXY;

        internal RhinoViewport(Guid id, string name) : this(id, name, DefinedViewportProjection.Top) { }

        internal RhinoViewport(Guid id, string name, DefinedViewportProjection projection)
        {
            Id = id;
            Name = name;
            SetProjection(projection, name, false);
        }

        public Guid Id { get; }
        public string Name { get; set; }
        /// <summary>
        /// A fixed 800 by 600 unless set; in Rhino it is the viewport window's size in pixels.
        /// </summary>
        public Size Size { get; set; } = new(800, 600);

        public bool IsParallelProjection { get; private set; } = true;
        public bool IsPerspectiveProjection => !IsParallelProjection;
        internal Point3d CameraLocation { get; private set; } = new(0, 0, 1000);
        public Vector3d CameraDirection { get; private set; } = new(0, 0, -1);
        public Vector3d CameraUp { get; set; } = new(0, 1, 0);
        public double Camera35mmLensLength { get; set; } = 50.0;
        /// <summary>Model width seen across the viewport (parallel projection).</summary>
        internal double FrustumWidth { get; private set; } = 100000.0;

        /// <summary>
        /// Internal here though public in Rhino; updateConstructionPlane is ignored, where Rhino
        /// sets the construction plane to match the projection when it is true, and the camera is
        /// always put 1000 units back from the origin.
        /// </summary>
        internal bool SetProjection(DefinedViewportProjection projection, string? viewportName, bool updateConstructionPlane)
        {
            if (!string.IsNullOrEmpty(viewportName))
                Name = viewportName!;
            IsParallelProjection = projection != DefinedViewportProjection.Perspective;
            ProjectionChanged?.Invoke(IsParallelProjection);
            (CameraDirection, CameraUp) = projection switch
            {
                DefinedViewportProjection.Bottom => (new Vector3d(0, 0, 1), new Vector3d(0, 1, 0)),
                DefinedViewportProjection.Front => (new Vector3d(0, 1, 0), new Vector3d(0, 0, 1)),
                DefinedViewportProjection.Back => (new Vector3d(0, -1, 0), new Vector3d(0, 0, 1)),
                DefinedViewportProjection.Left => (new Vector3d(1, 0, 0), new Vector3d(0, 0, 1)),
                DefinedViewportProjection.Right => (new Vector3d(-1, 0, 0), new Vector3d(0, 0, 1)),
                DefinedViewportProjection.Perspective => (Norm(new Vector3d(-1, 1, -1)), Norm(new Vector3d(-1, 1, 2))),
                _ => (new Vector3d(0, 0, -1), new Vector3d(0, 1, 0)),
            };
            CameraLocation = Point3d.Origin - CameraDirection * 1000.0;
            return true;
        }

        private static Vector3d Norm(Vector3d v)
        {
            v.Unitize();
            return v;
        }

        /// <summary>Told when the projection changes (a detail keeps its geometry in step).</summary>
        internal Action<bool>? ProjectionChanged { get; set; }

        /// <summary>
        /// symmetricFrustum is ignored here, and the camera location and direction are kept as they
        /// were; only the projection flag and lens length change.
        /// </summary>
        public bool ChangeToPerspectiveProjection(bool symmetricFrustum, double lensLength)
        {
            IsParallelProjection = false;
            ProjectionChanged?.Invoke(false);
            Camera35mmLensLength = lensLength;
            return true;
        }

        /// <summary>
        /// updateTargetLocation is ignored in this stub; a zero vector leaves the direction
        /// unchanged.
        /// </summary>
        public void SetCameraDirection(Vector3d cameraDirection, bool updateTargetLocation)
        {
            if (cameraDirection.IsZero) return;
            CameraDirection = Norm(cameraDirection);
        }


        private void SetCameraTarget(Point3d targetLocation)
        {
            var d = targetLocation - CameraLocation;
            if (!d.IsZero) CameraDirection = Norm(d);
        }

        public void SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
        {
            CameraLocation = cameraLocation;
            SetCameraTarget(targetLocation);
        }

        /// <summary>Half angles of the view cone for the lens length (35 mm film: 36 x 24).</summary>
        public bool GetCameraAngle(out double halfDiagonalAngle, out double halfVerticalAngle, out double halfHorizontalAngle)
        {
            // Angles come from the lens alone and do not follow Size, unlike Rhino's frustum; at
            // 50 mm the horizontal half angle is atan(18/50), about 19.8 degrees.
            var lens = Camera35mmLensLength > 0 ? Camera35mmLensLength : 50.0;
            halfHorizontalAngle = Math.Atan(18.0 / lens);
            halfVerticalAngle = Math.Atan(12.0 / lens);
            halfDiagonalAngle = Math.Atan(Math.Sqrt(18.0 * 18.0 + 12.0 * 12.0) / lens);
            return true;
        }

        /// <summary>Camera frame: origin at the camera, X to the right, Y up, Z back toward the viewer.</summary>
        public bool GetCameraFrame(out Plane frame)
        {
            var z = -CameraDirection;
            var y = CameraUp - z * (CameraUp * z);
            if (y.IsZero || z.IsZero)
            {
                frame = Plane.WorldXY;
                return false;
            }
            z.Unitize();
            y.Unitize();
            var x = Vector3d.CrossProduct(y, z);
            frame = new Plane(CameraLocation, x, y);
            return true;
        }

        /// <summary>Fits the camera to the box (keeps the direction).</summary>
        public bool ZoomBoundingBox(BoundingBox box)
        {
            // Not Rhino's fit: for a 10 by 10 by 10 box, diagonal about 17.32, FrustumWidth
            // becomes about 19.05 and the camera backs off about 34.64 from the box centre.
            if (!box.IsValid) return false;
            var center = box.Center;
            var diagonal = box.Diagonal.Length;
            FrustumWidth = Math.Max(diagonal * 1.1, 1e-6);
            CameraLocation = center - CameraDirection * Math.Max(diagonal, 1.0) * 2.0;
            return true;
        }

        public ConstructionPlane GetConstructionPlane() => new() { Plane = _constructionPlane };
        public void SetConstructionPlane(ConstructionPlane cplane) => _constructionPlane = cplane.Plane;
        public void SetConstructionPlane(Plane plane) => _constructionPlane = plane;

        /// <summary>World point to client pixels (parallel projection about the camera).</summary>
        public Point2d WorldToClient(Point3d worldPoint)
        {
            GetCameraFrame(out var frame);
            var v = worldPoint - frame.Origin;
            // In parallel projection the scale is Size.Width / FrustumWidth pixels per model unit:
            // 800 / 100000 = 0.008 before any zoom; pixel y grows downward from the centre (400,
            // 300).
            var scale = Size.Width / FrustumWidth;
            double u = v * frame.XAxis, w = v * frame.YAxis;
            if (IsPerspectiveProjection)
            {
                var depth = -(v * frame.ZAxis);
                if (depth <= 1e-9) depth = 1e-9;
                GetCameraAngle(out _, out _, out var halfH);
                scale = Size.Width / (2.0 * depth * Math.Tan(halfH));
            }
            return new Point2d(Size.Width / 2.0 + u * scale, Size.Height / 2.0 - w * scale);
        }

        /// <summary>The line through the view volume under a client pixel.</summary>
        public bool GetFrustumLine(double screenX, double screenY, out Line worldLine)
        {
            // The line starts at the camera plane, or the camera point in perspective, and runs
            // 1e7 units along the view; it is not bounded by Rhino's near and far clipping planes.
            GetCameraFrame(out var frame);
            var du = screenX - Size.Width / 2.0;
            var dv = Size.Height / 2.0 - screenY;
            if (IsParallelProjection)
            {
                var scale = FrustumWidth / Math.Max(1, Size.Width);
                var p = frame.Origin + frame.XAxis * (du * scale) + frame.YAxis * (dv * scale);
                worldLine = new Line(p, p + CameraDirection * 1e7);
            }
            else
            {
                GetCameraAngle(out _, out _, out var halfH);
                var k = 2.0 * Math.Tan(halfH) / Math.Max(1, Size.Width);
                var dir = CameraDirection + frame.XAxis * (du * k) + frame.YAxis * (dv * k);
                worldLine = new Line(frame.Origin, frame.Origin + dir * 1e7);
            }
            return true;
        }

        public string? GetUserString(string key) => _userStrings.TryGetValue(key, out var v) ? v : null;

        public bool SetUserString(string key, string? value)
        {
            if (key == null) return false;
            if (string.IsNullOrEmpty(value)) _userStrings.Remove(key);
            else _userStrings[key] = value!;
            return true;
        }

        internal IEnumerable<KeyValuePair<string, string>> UserStringItems => _userStrings;

        internal void CopyUserStringsFrom(RhinoViewport other)
        {
            foreach (var p in other._userStrings) _userStrings[p.Key] = p.Value;
        }

        internal void CopyCameraFrom(RhinoViewport other)
        {
            IsParallelProjection = other.IsParallelProjection;
            CameraLocation = other.CameraLocation;
            CameraDirection = other.CameraDirection;
            CameraUp = other.CameraUp;
            Camera35mmLensLength = other.Camera35mmLensLength;
            FrustumWidth = other.FrustumWidth;
        }

        public override string ToString() => Name;
    }
}

namespace Rhino.DocObjects.Tables
{
    using Rhino.Display;

    public partial class ViewTable : IEnumerable<RhinoView>
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoView> _views = new();
        private RhinoView? _active;

        internal ViewTable(RhinoDoc doc) { _doc = doc; }

        public RhinoDoc Document => _doc;
        public int Count => _views.Count;

        public IEnumerator<RhinoView> GetEnumerator() => _views.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public RhinoView? ActiveView
        {
            get => _active != null && !_active.Closed ? _active : _views.FirstOrDefault();
            set
            {
                if (value != null && _views.Contains(value))
                    _active = value;
            }
        }

        public bool RedrawEnabled { get; set; } = true;

        /// <summary>
        /// redrawDocument and redrawLayers are ignored here; in Rhino re-enabling with
        /// redrawDocument true also redraws the views.
        /// </summary>
        public void EnableRedraw(bool enable, bool redrawDocument, bool redrawLayers) => RedrawEnabled = enable;

        public void Redraw() { }

        public RhinoPageView[] GetPageViews() => _views.OfType<RhinoPageView>().ToArray();

        internal RhinoView[] GetStandardRhinoViews() => _views.Where(v => v is not RhinoPageView).ToArray();

        /// <summary>View whose main viewport has this name.</summary>
        public RhinoView? Find(string mainViewportName, bool compareCase)
        {
            var cmp = compareCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            return _views.FirstOrDefault(v => string.Equals(v.MainViewport.Name, mainViewportName, cmp));
        }

        public RhinoView? Find(Guid mainViewportId) => _views.FirstOrDefault(v => v.MainViewport.Id == mainViewportId);

        public RhinoPageView AddPageView(string title, double pageWidth, double pageHeight)
        {
            var page = new RhinoPageView(_doc, Guid.NewGuid(), string.IsNullOrEmpty(title) ? "Page " + (GetPageViews().Length + 1) : title, pageWidth, pageHeight)
            {
                PageNumber = GetPageViews().Length,
            };
            _views.Add(page);
            return page;
        }


        internal RhinoView AddModelView(string name, DefinedViewportProjection projection)
        {
            var view = new RhinoView(_doc, new RhinoViewport(Guid.NewGuid(), name, projection));
            _views.Add(view);
            return view;
        }

        internal void AddExisting(RhinoView view) => _views.Add(view);

        internal void Remove(RhinoView view)
        {
            _views.Remove(view);
            if (ReferenceEquals(_active, view))
                _active = null;
            // A closed page takes its page-space objects with it.
            if (view is RhinoPageView page)
                foreach (var o in _doc.Objects.Where(o => o.Attributes.Space == ActiveSpace.PageSpace && o.Attributes.ViewportId == page.MainViewport.Id).ToList())
                    _doc.Objects.Delete(o, true);
        }
    }
}
