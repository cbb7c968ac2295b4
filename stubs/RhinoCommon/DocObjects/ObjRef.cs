// Stand-in for RhinoCommon (Rhino can't be had here): a reference to a document object, as
// prompts hand them out.
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public partial class ObjRef : IDisposable
    {
        private readonly RhinoObject _object;

        public ObjRef(RhinoObject rhinoObject) { _object = rhinoObject; }

        public Guid ObjectId => _object.Id;

        /// <summary>The live object with this id (the same one unless it was replaced).</summary>
        public RhinoObject Object() => _object.Document?.Objects.FindId(_object.Id) ?? _object;


        public void Dispose() { }
    }
}
