using Rhino;
using Rhino.DocObjects;
using System.Collections.Generic;

namespace NorvoDex.Rhino.Service.Abstraction;

/// <summary>
/// The selection methods take ObjRef lists, except MoveByGravity, which takes RhinoObject
/// instances. MoveUnloadCargo takes no selection, only a deck height. MoveByGravity leaves a
/// default clearance of 0.1 in document units above floorZ and returns how many cargos it
/// transformed. DistributeStack's isPreSelected tells the service whether the caller prepared the
/// selection. Mirroring uses the X axis when the flag is true and the Y axis otherwise.
/// </summary>
public interface ICargoTransformationService
{
    /// <summary>
    /// Distributes the selected cargo objects as a vertical stack.
    /// </summary>
    /// <param name="doc">The active Rhino document.</param>
    /// <param name="selections">The cargo object references to arrange.</param>
    /// <param name="isPreSelected">
    /// If true, the selection was prepared by the caller before invoking the service.
    /// </param>
    void DistributeStack(RhinoDoc doc, List<ObjRef> selections, bool isPreSelected);

    /// <summary>
    /// Mirrors the selected cargo objects across the specified axis.
    /// </summary>
    /// <param name="doc">The active Rhino document.</param>
    /// <param name="selections">The cargo object references to mirror.</param>
    /// <param name="isMirrorByXAxis">
    /// If true, mirrors across the X axis; otherwise mirrors across the Y axis.
    /// </param>
    void MirrorOnAxis(RhinoDoc doc, List<ObjRef> selections, bool isMirrorByXAxis);

    /// <summary>
    /// Rotates the selected cargo objects by 90 degrees.
    /// </summary>
    /// <param name="doc">The active Rhino document.</param>
    /// <param name="selections">The cargo object references to rotate.</param>
    void Rotate90(RhinoDoc doc, List<ObjRef> selections);

    /// <summary>
    /// Moves the selected cargo objects upward by one vertical step.
    /// </summary>
    /// <param name="doc">The active Rhino document.</param>
    /// <param name="selections">The cargo object references to move.</param>
    void MoveCargoUp(RhinoDoc doc, List<ObjRef> selections);

    /// <summary>
    /// Moves the selected cargo objects downward by one vertical step.
    /// </summary>
    /// <param name="doc">The active Rhino document.</param>
    /// <param name="selections">The cargo object references to move.</param>
    void MoveCargoDown(RhinoDoc doc, List<ObjRef> selections);

    /// <summary>
    /// Moves unloaded cargo objects down to the specified deck height.
    /// </summary>
    /// <param name="doc">The active Rhino document.</param>
    /// <param name="deckHeight">The target deck height.</param>
    void MoveUnloadCargo(RhinoDoc doc, double deckHeight);

    /// <summary>
    /// Applies vertical gravity to the selected cargo objects until they
    /// touch the specified lower boundary.
    /// </summary>
    /// <param name="doc">The active Rhino document.</param>
    /// <param name="selections">The cargo objects to move.</param>
    /// <param name="floorZ">The elevation of the floor or deck boundary.</param>
    /// <param name="clearance">The required vertical offset from the floor.</param>
    /// <returns>The number of transformed cargo objects.</returns>
    int MoveByGravity(RhinoDoc doc, List<RhinoObject> selections, double floorZ, double clearance = 0.1);
}
