// Stand-in for RhinoCommon (Rhino can't be had here): point lists and the archivable dictionary.
using Rhino.Geometry;

namespace Rhino.Collections
{
    public partial class Point3dList : List<Point3d>
    {
        /// <summary>
        /// Point3dList derives here from List&lt;Point3d&gt;; in RhinoCommon it derives from
        /// RhinoList&lt;Point3d&gt;, so List members used through this stub may not exist on the
        /// real class.
        /// </summary>
        public Point3dList() { }
        public Point3dList(int initialCapacity) : base(initialCapacity) { }
        public Point3dList(IEnumerable<Point3d> collection) : base(collection) { }
        public Point3dList(params Point3d[] initialPoints) : base(initialPoints) { }

        public Point3d First => this[0];
        public Point3d Last => this[Count - 1];
        public BoundingBox BoundingBox => new(this);

        public void Add(double x, double y, double z) => Add(new Point3d(x, y, z));

        public void Transform(Transform xform)
        {
            for (var i = 0; i < Count; i++) this[i] = xform * this[i];
        }
    }

    /// <summary>String-keyed dictionary of values (the part the project uses: Set, Get/TryGet of strings and doubles, Keys).</summary>
    public partial class ArchivableDictionary : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly Dictionary<string, object> values = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> order = new();

        public int Count => values.Count;
        public string[] Keys => order.ToArray();
        public object[] Values => order.Select(k => values[k]).ToArray();

        public object this[string key]
        {
            get => values[key];
            set => SetValue(key, value);
        }

        public bool ContainsKey(string key) => values.ContainsKey(key);
        public bool TryGetValue(string key, out object value) => values.TryGetValue(key, out value!);

        public bool Remove(string key)
        {
            order.RemoveAll(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
            return values.Remove(key);
        }

        public void Clear() { values.Clear(); order.Clear(); }

        public bool Set(string key, double val) => SetValue(key, val);
        public bool Set(string key, int val) => SetValue(key, val);
        public bool Set(string key, bool val) => SetValue(key, val);
        public bool Set(string key, string val) => SetValue(key, val);
        public bool Set(string key, Guid val) => SetValue(key, val);
        public bool Set(string key, Point3d val) => SetValue(key, val);
        public bool Set(string key, IEnumerable<double> val) => SetValue(key, val.ToArray());
        public bool Set(string key, IEnumerable<string> val) => SetValue(key, val.ToArray());
        public bool Set(string key, ArchivableDictionary val) => SetValue(key, val);
        public void Add(string key, object val) => SetValue(key, val);

        public double GetDouble(string key) => Convert.ToDouble(values[key], System.Globalization.CultureInfo.InvariantCulture);
        public double GetDouble(string key, double defaultValue) => values.ContainsKey(key) ? GetDouble(key) : defaultValue;
        public string GetString(string key) => Convert.ToString(values[key], System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        public string GetString(string key, string defaultValue) => values.ContainsKey(key) ? GetString(key) : defaultValue;

        public bool TryGetDouble(string key, out double value)
        {
            value = 0;
            if (!values.TryGetValue(key, out var o) || o is not (double or int or float)) return false;
            value = Convert.ToDouble(o);
            return true;
        }

        public bool TryGetString(string key, out string value)
        {
            value = string.Empty;
            if (!values.TryGetValue(key, out var o) || o is not string s) return false;
            value = s;
            return true;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() =>
            order.Select(k => new KeyValuePair<string, object>(k, values[k])).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        private bool SetValue(string key, object val)
        {
            if (!values.ContainsKey(key)) order.Add(key);
            values[key] = val;
            return true;
        }
    }
}
