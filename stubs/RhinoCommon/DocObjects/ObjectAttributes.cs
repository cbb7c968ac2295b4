// Stand-in for RhinoCommon (Rhino can't be had here): object attributes with user strings, groups
// and per-detail visibility, and the user-string store shared by layers and block definitions.
using System.Collections.Specialized;
using System.Drawing;

namespace Rhino.DocObjects
{
    public partial class ObjectAttributes
    {
        private UserStrings _userStrings = new();
        private List<int> _groups = new();
        private HashSet<Guid> _hideInDetails = new();

        public Guid ObjectId { get; set; }
        public string Name { get; set; } = string.Empty;
        public int LayerIndex { get; set; }
        public ObjectMode Mode { get; set; } = ObjectMode.Normal;
        public bool Visible { get; set; } = true;
        public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromLayer;
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectPlotColorSource PlotColorSource { get; set; } = ObjectPlotColorSource.PlotColorFromLayer;
        internal Color PlotColor { get; set; } = Color.Black;
        public ActiveSpace Space { get; set; } = ActiveSpace.ModelSpace;
        public Guid ViewportId { get; set; }
        public int DisplayOrder { get; set; }

        public ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            copy._groups = new List<int>(_groups);
            copy._hideInDetails = new HashSet<Guid>(_hideInDetails);
            copy._userStrings = new UserStrings();
            copy._userStrings.CopyFrom(_userStrings);
            return copy;
        }

        public bool SetUserString(string key, string? value) => _userStrings.Set(key, value);
        public string? GetUserString(string key) => _userStrings.Get(key);
        public bool DeleteUserString(string key) => _userStrings.Set(key, null);
        public NameValueCollection GetUserStrings() => _userStrings.ToCollection();

        public void AddToGroup(int groupIndex)
        {
            if (groupIndex >= 0 && !_groups.Contains(groupIndex))
                _groups.Add(groupIndex);
        }

        internal void RemoveFromGroup(int groupIndex) => _groups.Remove(groupIndex);
        internal void RemoveFromAllGroups() => _groups.Clear();
        internal int[] GetGroupList() => _groups.Count == 0 ? null! : _groups.ToArray();

        public bool HasHideInDetailOverrideSet(Guid detailId) => _hideInDetails.Contains(detailId);
        public bool AddHideInDetailOverride(Guid detailId) => _hideInDetails.Add(detailId);
        public bool RemoveHideInDetailOverride(Guid detailId) => _hideInDetails.Remove(detailId);
    }

    /// <summary>Ordered key/value strings (keys compared as written, as Rhino does).</summary>
    internal sealed class UserStrings
    {
        private readonly List<KeyValuePair<string, string>> _items = new();

        public int Count => _items.Count;

        public bool Set(string key, string? value)
        {
            if (key == null)
                return false;
            var i = _items.FindIndex(p => p.Key == key);
            if (string.IsNullOrEmpty(value))
            {
                if (i >= 0) _items.RemoveAt(i);
                return true;
            }
            if (i >= 0) _items[i] = new KeyValuePair<string, string>(key, value!);
            else _items.Add(new KeyValuePair<string, string>(key, value!));
            return true;
        }

        public string? Get(string key)
        {
            foreach (var p in _items)
                if (p.Key == key)
                    return p.Value;
            return null;
        }

        public void Clear() => _items.Clear();

        public void CopyFrom(UserStrings other)
        {
            _items.Clear();
            _items.AddRange(other._items);
        }

        public IEnumerable<KeyValuePair<string, string>> Items => _items;

        public NameValueCollection ToCollection()
        {
            var c = new NameValueCollection();
            foreach (var p in _items)
                c.Add(p.Key, p.Value);
            return c;
        }
    }
}
