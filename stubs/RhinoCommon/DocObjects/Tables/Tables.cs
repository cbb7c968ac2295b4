// Stand-in for RhinoCommon (Rhino can't be had here): the layer, block definition, group,
// document string, hatch pattern and dimension style tables, held in memory for real.
using System.Collections;
using System.Drawing;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    public partial class LayerTable : IEnumerable<Layer>
    {
        private readonly RhinoDoc _doc;
        private List<Layer> _layers = new();
        private int _current;

        internal LayerTable(RhinoDoc doc) { _doc = doc; }

        internal IEnumerable<Layer> AllLayers => _layers;

        public RhinoDoc Document => _doc;
        public int Count => _layers.Count;

        public Layer this[int index] => index >= 0 && index < _layers.Count ? _layers[index] : null!;

        public IEnumerator<Layer> GetEnumerator() => _layers.Where(l => !l.IsDeleted).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public Layer CurrentLayer => this[CurrentLayerIndex];

        internal int CurrentLayerIndex
        {
            get
            {
                if (_layers.Count == 0)
                    Add("Default", Color.Black);
                if (_current < 0 || _current >= _layers.Count || _layers[_current].IsDeleted)
                    _current = _layers.FindIndex(l => !l.IsDeleted);
                return _current;
            }
        }

        public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
        {
            if (layerIndex < 0 || layerIndex >= _layers.Count || _layers[layerIndex].IsDeleted)
                return false;
            _current = layerIndex;
            _doc.RaiseLayerEvent(LayerTableEventType.Current, layerIndex, null);
            return true;
        }

        /// <summary>Adds a copy of the layer; -1 when a sibling with the same name exists or the name is not valid.</summary>
        public int Add(Layer layer)
        {
            if (layer == null || !Layer.IsValidName(layer.Name))
                return -1;
            if (_layers.Any(l => !l.IsDeleted && l.ParentLayerId == layer.ParentLayerId && string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase)))
                return -1;
            var added = new Layer
            {
                Id = layer.Id == Guid.Empty || FindId(layer.Id) != null ? Guid.NewGuid() : layer.Id,
                Index = _layers.Count,
                SortIndex = _layers.Count,
                Document = _doc,
            };
            added.CopyFrom(layer);
            _layers.Add(added);
            _doc.Modified = true;
            _doc.RaiseLayerEvent(LayerTableEventType.Added, added.Index, null);
            return added.Index;
        }

        public int Add(string layerName, Color layerColor) => Add(new Layer { Name = layerName, Color = layerColor });

        /// <summary>Writes the given layer's settings into the layer at index.</summary>
        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            var target = this[layerIndex];
            if (newSettings == null || target == null || target.IsDeleted)
                return false;
            var old = target.CopyForUndo();
            if (!ReferenceEquals(target, newSettings))
                target.CopyFrom(newSettings);
            _doc.Modified = true;
            _doc.RaiseLayerEvent(LayerTableEventType.Modified, layerIndex, old);
            return true;
        }

        /// <summary>Deletes a layer (not the current one, not one holding objects unless quiet... as Rhino: refused while objects remain).</summary>
        public bool Delete(int layerIndex, bool quiet)
        {
            var l = this[layerIndex];
            if (l == null || l.IsDeleted || layerIndex == CurrentLayerIndex)
                return false;
            if (_doc.Objects.Any(o => o.Attributes.LayerIndex == layerIndex))
                return false;
            foreach (var child in _layers.Where(c => !c.IsDeleted && c.ParentLayerId == l.Id).ToList())
                if (!Delete(child.Index, quiet))
                    return false;
            l.IsDeleted = true;
            _doc.RaiseLayerEvent(LayerTableEventType.Deleted, layerIndex, null);
            return true;
        }

        public Layer? FindId(Guid layerId) => layerId == Guid.Empty ? null : _layers.FirstOrDefault(l => l.Id == layerId && !l.IsDeleted);

        internal Layer? FindIndex(int index) => index >= 0 && index < _layers.Count && !_layers[index].IsDeleted ? _layers[index] : null;

        /// <summary>First live layer with this name at any depth (ignoring case).</summary>
        public Layer? FindName(string layerName) =>
            _layers.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));

        /// <summary>Index of the live layer with this full path ("A::B", ignoring case), else notFoundReturnValue.</summary>
        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            if (string.IsNullOrEmpty(layerPath))
                return notFoundReturnValue;
            var l = _layers.FirstOrDefault(x => !x.IsDeleted && string.Equals(x.FullPath, layerPath, StringComparison.OrdinalIgnoreCase));
            return l?.Index ?? notFoundReturnValue;
        }

        internal void RestoreFrom(IEnumerable<Layer> layers, int current)
        {
            _layers = layers.ToList();
            foreach (var l in _layers) l.Document = _doc;
            _current = current;
            _doc.RaiseLayerEvent(LayerTableEventType.Sorted, -1, null);
        }
    }

    public enum LayerTableEventType
    {
        Added = 0,
        Deleted = 1,
        Undeleted = 2,
        Modified = 3,
        Sorted = 4,
        Current = 5,
    }

    public partial class LayerTableEventArgs : EventArgs
    {
        /// <summary>
        /// The oldState argument is dropped in this stub, unlike RhinoCommon, whose
        /// LayerTableEventArgs gives it to handlers as OldState; EventType and LayerIndex are also
        /// public there but internal here.
        /// </summary>
        internal LayerTableEventArgs(RhinoDoc doc, LayerTableEventType type, int index, Layer? oldState)
        {
            Document = doc;
            EventType = type;
            LayerIndex = index;
        }

        public RhinoDoc Document { get; }
        internal LayerTableEventType EventType { get; }
        internal int LayerIndex { get; }
    }

    public partial class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        private readonly RhinoDoc _doc;
        private List<InstanceDefinition> _defs = new();

        internal InstanceDefinitionTable(RhinoDoc doc) { _doc = doc; }

        internal IEnumerable<InstanceDefinition> AllDefinitions => _defs;

        public RhinoDoc Document => _doc;
        public int Count => _defs.Count;

        public InstanceDefinition this[int index] => index >= 0 && index < _defs.Count ? _defs[index] : null!;

        public IEnumerator<InstanceDefinition> GetEnumerator() => _defs.Where(d => !d.IsDeleted).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public InstanceDefinition[] GetList(bool ignoreDeleted) =>
            (ignoreDeleted ? _defs.Where(d => !d.IsDeleted) : _defs).ToArray();

        /// <summary>Adds a definition from geometry in block space; -1 when the name is taken or nothing is given.</summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes>? attributes)
        {
            var list = geometry?.Where(g => g != null).ToList();
            if (string.IsNullOrWhiteSpace(name) || list == null || list.Count == 0 || Find(name) != null)
                return -1;
            var def = new InstanceDefinition(_doc, name, description ?? string.Empty, basePoint) { Index = _defs.Count };
            def.SetGeometry(geometry!.Select(g => g?.Duplicate()!), attributes);
            _defs.Add(def);
            _doc.Modified = true;
            return def.Index;
        }

        /// <summary>Live definition with this name (ignoring case).</summary>
        public InstanceDefinition? Find(string instanceDefinitionName) =>
            _defs.FirstOrDefault(d => !d.IsDeleted && string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));

        public InstanceDefinition? FindId(Guid id) => _defs.FirstOrDefault(d => d.Id == id && !d.IsDeleted);

        public bool ModifyGeometry(int idefIndex, IEnumerable<GeometryBase> newGeometry, IEnumerable<ObjectAttributes>? newAttributes)
        {
            var def = this[idefIndex];
            var list = newGeometry?.Where(g => g != null).ToList();
            if (def == null || def.IsDeleted || list == null || list.Count == 0)
                return false;
            def.SetGeometry(newGeometry!.Select(g => g?.Duplicate()!), newAttributes);
            _doc.Modified = true;
            return true;
        }

        public bool Modify(int idefIndex, string newName, string newDescription, bool quiet)
        {
            var def = this[idefIndex];
            if (def == null || def.IsDeleted)
                return false;
            var clash = Find(newName);
            if (clash != null && !ReferenceEquals(clash, def))
                return false;
            def.Name = newName;
            def.Description = newDescription ?? string.Empty;
            return true;
        }

        /// <summary>Deletes a definition; with deleteReferences its instances go too, else it is refused while they remain.</summary>
        public bool Delete(int idefIndex, bool deleteReferences, bool quiet)
        {
            var def = this[idefIndex];
            if (def == null || def.IsDeleted)
                return false;
            var refs = def.GetReferences(0);
            if (refs.Length > 0)
            {
                if (!deleteReferences)
                    return false;
                foreach (var r in refs)
                    _doc.Objects.Delete(r, true);
            }
            if (def.GetContainers().Length > 0)
                return false;
            def.IsDeleted = true;
            _doc.Modified = true;
            return true;
        }

        public bool ModifySourceArchive(int idefIndex, FileReference sourceArchive, InstanceDefinitionUpdateType updateType, bool quiet)
        {
            var def = this[idefIndex];
            if (def == null || def.IsDeleted || sourceArchive == null)
                return false;
            def.SourceArchive = sourceArchive.FullPath;
            def.UpdateType = updateType;
            return true;
        }

        /// <summary>Reads the file's objects (through Rhino3dm) into the definition, with the layers and nested blocks they use.</summary>
        public bool UpdateLinkedInstanceDefinition(int idefIndex, string filename, bool updateNestedLinks, bool quiet)
        {
            // The updateNestedLinks argument is ignored in this stub; in RhinoCommon it decides
            // whether linked definitions nested in this one are updated as well.
            var def = this[idefIndex];
            if (def == null || def.IsDeleted || !File.Exists(filename))
                return false;
            if (!File3dmIO.LoadIntoDefinition(_doc, def, filename))
                return false;
            def.SourceArchive = Path.GetFullPath(filename);
            if (def.UpdateType == InstanceDefinitionUpdateType.Static)
                def.UpdateType = InstanceDefinitionUpdateType.Linked;
            _doc.Modified = true;
            return true;
        }

        internal InstanceDefinition AddEmpty(string name, string description, Point3d basePoint)
        {
            var def = new InstanceDefinition(_doc, name, description, basePoint) { Index = _defs.Count };
            _defs.Add(def);
            return def;
        }

        internal void RestoreFrom(IEnumerable<InstanceDefinition> defs)
        {
            _defs = defs.ToList();
            foreach (var d in _defs) d.Reregister();
        }
    }

    public partial class GroupTable : IEnumerable<Group>
    {
        private readonly RhinoDoc _doc;
        private List<Group> _groups = new();

        internal GroupTable(RhinoDoc doc) { _doc = doc; }

        internal IEnumerable<Group> AllGroups => _groups;

        public int Count => _groups.Count;

        public Group this[int index] => index >= 0 && index < _groups.Count ? _groups[index] : null!;

        public IEnumerator<Group> GetEnumerator() => _groups.Where(g => !g.IsDeleted).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public int Add(string? groupName)
        {
            if (!string.IsNullOrEmpty(groupName) && FindName(groupName!) != null)
                return -1;
            var g = new Group(_groups.Count, string.IsNullOrEmpty(groupName) ? "Group" + (_groups.Count + 1).ToString("00") : groupName!);
            _groups.Add(g);
            return g.Index;
        }

        public int Add(string? groupName, IEnumerable<Guid> objectIds)
        {
            var index = Add(groupName);
            if (index >= 0 && objectIds != null)
                foreach (var id in objectIds)
                    AddToGroup(index, id);
            return index;
        }

        public bool AddToGroup(int groupIndex, Guid objectId)
        {
            var o = _doc.Objects.FindId(objectId);
            if (o == null || this[groupIndex] == null || this[groupIndex].IsDeleted)
                return false;
            var a = o.Attributes.Duplicate();
            a.AddToGroup(groupIndex);
            return _doc.Objects.ModifyAttributes(o, a, true);
        }

        public Group? FindName(string groupName) =>
            _groups.FirstOrDefault(g => !g.IsDeleted && string.Equals(g.Name, groupName, StringComparison.OrdinalIgnoreCase));

        /// <summary>Deletes the group; its objects stay and leave the group.</summary>
        public bool Delete(int groupIndex)
        {
            var g = this[groupIndex];
            if (g == null || g.IsDeleted)
                return false;
            foreach (var o in _doc.Objects.FindByGroup(groupIndex))
            {
                var a = o.Attributes.Duplicate();
                a.RemoveFromGroup(groupIndex);
                _doc.Objects.ModifyAttributes(o, a, true);
            }
            g.IsDeleted = true;
            return true;
        }

        internal void RestoreFrom(IEnumerable<Group> groups) => _groups = groups.ToList();
    }

    /// <summary>Document strings (key/value), kept in insertion order.</summary>
    public partial class StringTable
    {
        private readonly RhinoDoc _doc;
        private readonly List<KeyValuePair<string, string>> _items = new();

        internal StringTable(RhinoDoc doc) { _doc = doc; }

        internal IEnumerable<KeyValuePair<string, string>> AllEntries => _items;

        public int Count => _items.Count;

        internal string GetKey(int i) => _items[i].Key;
        internal string GetValue(int i) => _items[i].Value;

        public string? GetValue(string key)
        {
            foreach (var p in _items)
                if (p.Key == key)
                    return p.Value;
            return null;
        }

        /// <summary>Sets a value; an empty or null value deletes the key. Returns the previous value.</summary>
        public string? SetString(string key, string? value)
        {
            var old = GetValue(key);
            var i = _items.FindIndex(p => p.Key == key);
            if (string.IsNullOrEmpty(value))
            {
                if (i >= 0) _items.RemoveAt(i);
            }
            else if (i >= 0)
                _items[i] = new KeyValuePair<string, string>(key, value!);
            else
                _items.Add(new KeyValuePair<string, string>(key, value!));
            _doc.Modified = true;
            return old;
        }

        internal void RestoreFrom(IEnumerable<KeyValuePair<string, string>> items)
        {
            _items.Clear();
            _items.AddRange(items);
        }
    }

    public partial class HatchPatternTable : IEnumerable<HatchPattern>
    {
        private readonly RhinoDoc _doc;
        private readonly List<HatchPattern> _patterns = new();

        internal HatchPatternTable(RhinoDoc doc)
        {
            _doc = doc;
            Add(new HatchPattern { Name = "Solid", FillType = HatchPatternFillType.Solid });
        }

        public int Count => _patterns.Count;

        public HatchPattern this[int index] => index >= 0 && index < _patterns.Count ? _patterns[index] : null!;

        public IEnumerator<HatchPattern> GetEnumerator() => _patterns.Where(p => !p.IsDeleted).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public int Add(HatchPattern pattern)
        {
            if (pattern == null || string.IsNullOrWhiteSpace(pattern.Name) || FindName(pattern.Name) != null)
                return -1;
            var copy = new HatchPattern { Name = pattern.Name, FillType = pattern.FillType, Index = _patterns.Count };
            _patterns.Add(copy);
            return copy.Index;
        }

        public HatchPattern? FindName(string name) =>
            _patterns.FirstOrDefault(p => !p.IsDeleted && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));


    }

    public partial class DimStyleTable : IEnumerable<DimensionStyle>
    {
        private readonly List<DimensionStyle> _styles = new() { new DimensionStyle { Name = "Default", Index = 0 } };

        internal DimStyleTable(RhinoDoc doc) { }

        public int Count => _styles.Count;
        public DimensionStyle Current => _styles[CurrentIndex];
        public Guid CurrentId => Current.Id;
        private int CurrentIndex { get; set; }
        public DimensionStyle this[int index] => _styles[index];


        public IEnumerator<DimensionStyle> GetEnumerator() => _styles.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
