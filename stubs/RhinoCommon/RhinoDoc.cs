// Stand-in for RhinoCommon (Rhino can't be had here): the document with its tables, undo records
// and document events. Objects, layers, blocks, groups and strings are held in memory for real;
// .3dm files are opened and written through Rhino3dm (FileIO/File3dmIO.cs).
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;

namespace Rhino
{
    public partial class RhinoDoc : IDisposable
    {
        private static readonly List<RhinoDoc> s_openDocs = new();
        private static uint s_nextSerial = 1;
        private static RhinoDoc? s_activeDoc;

        private readonly List<UndoRecord> _undoStack = new();
        private UndoRecord? _openUndo;
        private uint _nextUndoSerial = 1;

        public RhinoDoc()
        {
            RuntimeSerialNumber = s_nextSerial++;
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
            Groups = new GroupTable(this);
            Views = new ViewTable(this);
            Strings = new StringTable(this);
            HatchPatterns = new HatchPatternTable(this);
            DimStyles = new DimStyleTable(this);
            lock (s_openDocs) s_openDocs.Add(this);
            s_activeDoc ??= this;
        }

        /// <summary>A new empty document (a default layer and a Top view) that becomes the active one.</summary>
        public static RhinoDoc Create(string? modelTemplateFileName)
        {
            // The template name is ignored in this stub, which builds the same default layer and
            // four model views every time; RhinoCommon's Create reads the named template file
            // instead.
            var doc = new RhinoDoc();
            doc.Layers.Add("Default", System.Drawing.Color.Black);
            doc.AddStandardViews();
            ActiveDoc = doc;
            return doc;
        }

        /// <summary>Reads a .3dm file into a new document that becomes the active one; null when there is no such file.</summary>
        public static RhinoDoc? Open(string filePath, out bool wasAlreadyOpen)
        {
            wasAlreadyOpen = false;
            var full = System.IO.Path.GetFullPath(filePath);
            if (!File.Exists(full))
                return null;
            lock (s_openDocs)
            {
                var open = s_openDocs.FirstOrDefault(d => string.Equals(d.Path, full, StringComparison.OrdinalIgnoreCase));
                if (open != null) { wasAlreadyOpen = true; ActiveDoc = open; return open; }
            }
            var doc = new RhinoDoc();
            File3dmIO.ReadInto(doc, full);
            doc.Path = full;
            doc.Name = System.IO.Path.GetFileName(full);
            if (doc.Layers.Count == 0) doc.Layers.Add("Default", System.Drawing.Color.Black);
            if (doc.Views.GetStandardRhinoViews().Length == 0) doc.AddStandardViews();
            ActiveDoc = doc;
            return doc;
        }

        private void AddStandardViews()
        {
            Views.AddModelView("Top", Display.DefinedViewportProjection.Top);
            Views.AddModelView("Front", Display.DefinedViewportProjection.Front);
            Views.AddModelView("Right", Display.DefinedViewportProjection.Right);
            Views.AddModelView("Perspective", Display.DefinedViewportProjection.Perspective);
        }

        public static RhinoDoc? ActiveDoc
        {
            get => s_activeDoc;
            set => s_activeDoc = value;
        }

        public static RhinoDoc? FromRuntimeSerialNumber(uint serialNumber)
        {
            lock (s_openDocs) return s_openDocs.FirstOrDefault(d => d.RuntimeSerialNumber == serialNumber);
        }

        public uint RuntimeSerialNumber { get; }
        public string Name { get; set; } = "Untitled";
        public string Path { get; internal set; } = string.Empty;
        internal bool Modified { get; set; }

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public GroupTable Groups { get; }
        public ViewTable Views { get; }
        public StringTable Strings { get; }
        public HatchPatternTable HatchPatterns { get; }
        public DimStyleTable DimStyles { get; }

        public double ModelAbsoluteTolerance { get; set; } = 0.01;
        public double ModelAngleToleranceRadians { get; set; } = RhinoMath.ToRadians(1.0);
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public UnitSystem PageUnitSystem { get; set; } = UnitSystem.Millimeters;

        /// <summary>Writes the document as a .3dm through Rhino3dm.</summary>
        public bool WriteFile(string path, FileWriteOptions options)
        {
            // Only WriteSelectedObjectsOnly and UpdateDocumentPath are read from the options in
            // this stub; other FileWriteOptions settings, such as the file version to write, are
            // passed over here, whereas Rhino honors them.
            var full = System.IO.Path.GetFullPath(path);
            if (!File3dmIO.Write(this, full, options?.WriteSelectedObjectsOnly == true))
                return false;
            if (options == null || options.UpdateDocumentPath)
            {
                Path = full;
                Name = System.IO.Path.GetFileName(full);
            }
            Modified = false;
            return true;
        }

        // ---- undo -------------------------------------------------------------------------

        /// <summary>Starts an undo record: the document's state is kept so that Undo() can restore it.</summary>
        public uint BeginUndoRecord(string description)
        {
            if (_openUndo != null)
                return 0;
            _openUndo = new UndoRecord(_nextUndoSerial++, description ?? string.Empty, DocState.Capture(this));
            return _openUndo.Serial;
        }

        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            if (_openUndo == null || _openUndo.Serial != undoRecordSerialNumber)
                return false;
            _undoStack.Add(_openUndo);
            _openUndo = null;
            return true;
        }

        /// <summary>Restores the document as it was when the newest closed undo record began.</summary>
        public bool Undo()
        {
            if (_undoStack.Count == 0)
                return false;
            var record = _undoStack[_undoStack.Count - 1];
            _undoStack.RemoveAt(_undoStack.Count - 1);
            record.State.Restore(this);
            Modified = true;
            return true;
        }

        // ---- closing and events -----------------------------------------------------------

        /// <summary>Closes the document: CloseDocument is raised, then it leaves the open list.</summary>
        public void Dispose()
        {
            lock (s_openDocs)
            {
                if (!s_openDocs.Contains(this))
                    return;
            }
            CloseDocument?.Invoke(this, new DocumentEventArgs(this));
            lock (s_openDocs)
            {
                s_openDocs.Remove(this);
                if (ReferenceEquals(s_activeDoc, this))
                    s_activeDoc = s_openDocs.LastOrDefault();
            }
        }

        public static event EventHandler<DocumentEventArgs>? CloseDocument;
        public static event EventHandler<RhinoTransformObjectsEventArgs>? BeforeTransformObjects;
        public static event EventHandler<LayerTableEventArgs>? LayerTableEvent;

        internal void RaiseBeforeTransform(RhinoObject[] objects, Geometry.Transform xform, bool copy) =>
            BeforeTransformObjects?.Invoke(this, new RhinoTransformObjectsEventArgs(objects, xform, copy));
        internal void RaiseLayerEvent(LayerTableEventType type, int index, Layer? oldState) =>
            LayerTableEvent?.Invoke(this, new LayerTableEventArgs(this, type, index, oldState));

        public override string ToString() => Name;

        private sealed class UndoRecord
        {
            public UndoRecord(uint serial, string description, DocState state)
            {
                Serial = serial;
                Description = description;
                State = state;
            }
            public uint Serial { get; }
            public string Description { get; }
            public DocState State { get; }
        }

        /// <summary>A copy of the tables an undo record restores.</summary>
        private sealed class DocState
        {
            private List<RhinoObject> _objects = new();
            private List<Layer> _layers = new();
            private List<InstanceDefinition> _definitions = new();
            private List<Group> _groups = new();
            private List<KeyValuePair<string, string>> _strings = new();
            private int _currentLayer;

            /// <summary>
            /// Undo in this stub works by whole-table snapshots: objects, layers, instance
            /// definitions, groups, document strings and the current layer index are copied when a
            /// record begins and copied again on restore, so one restore can't alias the saved
            /// state. Views, hatch patterns, dimension styles, tolerances and units are not part of
            /// the snapshot.
            /// </summary>
            public static DocState Capture(RhinoDoc doc) => new()
            {
                _objects = doc.Objects.AllObjects.Select(o => o.CopyForUndo()).ToList(),
                _layers = doc.Layers.AllLayers.Select(l => l.CopyForUndo()).ToList(),
                _definitions = doc.InstanceDefinitions.AllDefinitions.Select(d => d.CopyForUndo()).ToList(),
                _groups = doc.Groups.AllGroups.Select(g => g.CopyForUndo()).ToList(),
                _strings = doc.Strings.AllEntries.ToList(),
                _currentLayer = doc.Layers.CurrentLayerIndex,
            };

            public void Restore(RhinoDoc doc)
            {
                doc.Layers.RestoreFrom(_layers.Select(l => l.CopyForUndo()), _currentLayer);
                doc.InstanceDefinitions.RestoreFrom(_definitions.Select(d => d.CopyForUndo()));
                doc.Groups.RestoreFrom(_groups.Select(g => g.CopyForUndo()));
                doc.Strings.RestoreFrom(_strings);
                doc.Objects.RestoreFrom(_objects.Select(o => o.CopyForUndo()));
            }
        }
    }

    public partial class DocumentEventArgs : EventArgs
    {
        public DocumentEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
        public uint DocumentSerialNumber => Document.RuntimeSerialNumber;
    }

}
