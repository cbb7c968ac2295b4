// Stand-in for RhinoCommon (Rhino can't be had here): layers with parent ids, full paths
// ("Parent::Child"), visibility, locking and per-detail visibility.
using System.Drawing;

namespace Rhino.DocObjects
{
    public partial class Layer : IDisposable
    {
        private Dictionary<Guid, bool> _perViewportVisible = new();
        private UserStrings _userStrings = new();

        public Layer() { }

        internal RhinoDoc? Document { get; set; }

        public string Name { get; set; } = string.Empty;
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid ParentLayerId { get; set; }
        public int Index { get; internal set; } = -1;
        public Color Color { get; set; } = Color.Black;
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        public bool IsDeleted { get; internal set; }
        public int SortIndex { get; internal set; }

        /// <summary>Visibility in model views (follows IsVisible).</summary>
        public bool ModelIsVisible
        {
            get => IsVisible;
            set => IsVisible = value;
        }

        public bool ModelPersistentVisibility { get; set; } = true;

        private bool _persistentLocking;
        public bool GetPersistentLocking() => _persistentLocking;
        public void SetPersistentLocking(bool persistentLocking) => _persistentLocking = persistentLocking;

        /// <summary>"Parent::Child" from the layer's ancestors in its document.</summary>
        public string FullPath
        {
            get
            {
                var path = Name;
                var parentId = ParentLayerId;
                var guard = 0;
                while (parentId != Guid.Empty && Document != null && guard++ < 64)
                {
                    var parent = Document.Layers.FindId(parentId);
                    if (parent == null)
                        break;
                    path = parent.Name + PathSeparator + path;
                    parentId = parent.ParentLayerId;
                }
                return path;
            }
        }

        internal static string PathSeparator => "::";

        internal static bool IsValidName(string name) =>
            !string.IsNullOrWhiteSpace(name) && name.IndexOf(PathSeparator, StringComparison.Ordinal) < 0 && name.Trim() == name;

        /// <summary>Visibility in one detail: its override, else the layer's own.</summary>
        public bool GetPerViewportVisible(Guid viewportId) => _perViewportVisible.TryGetValue(viewportId, out var v) ? v : IsVisible;

        public bool SetPerViewportVisible(Guid viewportId, bool visible)
        {
            _perViewportVisible[viewportId] = visible;
            return true;
        }

        internal IEnumerable<KeyValuePair<Guid, bool>> PerViewportVisibility => _perViewportVisible;

        public bool SetUserString(string key, string? value) => _userStrings.Set(key, value);
        public string? GetUserString(string key) => _userStrings.Get(key);

        /// <summary>The table hands out its layers as they are; edits are written back with Layers.Modify.</summary>
        public void EnsurePrivateCopy() { }

        public bool CommitChanges() => Document != null && Document.Layers.Modify(this, Index, true);

        /// <summary>
        /// Does nothing in this stub, unlike RhinoCommon, where disposing releases the native
        /// layer.
        /// </summary>
        public void Dispose() { }

        internal void CopyFrom(Layer other)
        {
            Name = other.Name;
            ParentLayerId = other.ParentLayerId;
            Color = other.Color;
            IsVisible = other.IsVisible;
            IsLocked = other.IsLocked;
            ModelPersistentVisibility = other.ModelPersistentVisibility;
            _persistentLocking = other._persistentLocking;
            _perViewportVisible = new Dictionary<Guid, bool>(other._perViewportVisible);
            _userStrings = new UserStrings();
            _userStrings.CopyFrom(other._userStrings);
        }

        internal Layer CopyForUndo()
        {
            var copy = new Layer { Id = Id, Index = Index, IsDeleted = IsDeleted, SortIndex = SortIndex, Document = Document };
            copy.CopyFrom(this);
            return copy;
        }

        public override string ToString() => FullPath;
    }
}
