/*
 * Picks one unloaded cargo block from the Rhino document and lets the user drag it into place,
 * then drops it by gravity onto a vessel deck. Cargo instances are found by their user-text keys
 * and filtered to valid, not-yet-loaded cargo through the cargo service. The one with the highest
 * bounding-box minimum Y is chosen, with ties broken by lower X and then lower Z. The move
 * replaces the original object with a transformed copy, so every later step works with the new
 * object id.
 */
using System.Drawing;
using NorvoDex.Core.Models.Cargo;
using NorvoDex.Core.Service.Cargo;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using NorvoDex.Rhino.Utils.SelectionUtils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.Display;

namespace NorvoDex.Rhino.Service;

public sealed class LoadCargoService : ILoadCargoService
{
    /// <summary>
    /// The clicked point becomes the new position of the bounding-box minimum corner, not of the
    /// block's insertion point.
    /// </summary>
    private const string MovePrompt = "Move cargo (click to place bounding-box MIN at cursor).";
    private readonly ICargoService _cargoService;
    private readonly ICargoTransformationService _cargoTransformationService;  

    public LoadCargoService(ICargoService cargoService,ICargoTransformationService cargoTransformationService)
    {
        _cargoService = cargoService ?? throw new ArgumentNullException(nameof(cargoService));
        _cargoTransformationService = cargoTransformationService ?? throw new ArgumentNullException(nameof(cargoTransformationService));
    }

    /// <summary>
    /// Returns Nothing when there is simply no work, and Failure when the chosen object cannot be
    /// found or the move is cancelled or rejected, so pressing Escape during placement reports
    /// Failure.
    /// </summary>
    public Result LoadNextUnloadCargo(RhinoDoc doc)
    {
        if (doc is null)
            return Result.Failure;

        // 1) Get cargo objects (instances)
        var cargoObjects = BlockSelectionUtils.FindBlockMatchAllKeys(doc, BlockSelectionUtils.CargoKeys, Core.Constants.SearchScope.InstanceOnly);
        if (!HasAnyCargo(cargoObjects))
            return Result.Nothing;

        // 2) Filter valid + unloaded + has bbox
        var unloading = GetUnloadedList(doc, cargoObjects);
        if (unloading.Count == 0)
        {
            Logger.Info("No unloaded cargo found.", showInRhino: true);
            return Result.Nothing;
        }

        // 3) Sort: Y DESC, then X ASC, then Z ASC
        var next = SelectNextCargo(doc, unloading);
        if (next is null)
        {
            Logger.Warn("No unloaded cargo with valid bounding box found.", showInRhino: true);
            return Result.Nothing;
        }

        // 4) Resolve object
        if (!TryGetCargoObject(doc, next.Id, out var cargoObject))
            return Result.Failure;

        // 5) Move
        if (!TryMoveWithPreview(doc, cargoObject, next.Id, out _))
            return Result.Failure;

        return Result.Success;
    }

    /// <summary>
    /// Keeps only objects the cargo service accepts as valid and whose cargo model is not marked
    /// Loaded, and returns an empty list on null or empty input.
    /// </summary>
    private List<SpecialCargo> GetUnloadedList(RhinoDoc doc, IReadOnlyList<InstanceObject> cargoObjects)
    {
        var unloading = new List<SpecialCargo>();
        if (cargoObjects == null || cargoObjects.Count == 0)
            return unloading;

        foreach (var obj in cargoObjects)
        {
            if (!_cargoService.IsValidCargo(doc, obj))
                continue;

            var cargo = _cargoService.GetCargo(doc, obj);
            if (cargo.Loaded) continue;

            unloading.Add(cargo);
        }

        return unloading;
    }

    private static bool HasAnyCargo(IReadOnlyList<InstanceObject> cargoObjects)
    {
        if (cargoObjects is not null && cargoObjects.Count > 0)
            return true;

        Logger.Warn("No cargo found.", showInRhino: true);
        return false;
    }

    /// <summary>
    /// Cargo whose box minimum cannot be read is dropped before sorting; for example, minima
    /// (0,10,0), (5,10,0) and (0,8,0) yield the first, because Y=10 beats Y=8 and X=0 beats X=5 on
    /// the tie. Returns null when no cargo has a usable box.
    /// </summary>
    private SpecialCargo? SelectNextCargo(RhinoDoc doc, IEnumerable<SpecialCargo> cargos)
    {
        return cargos
            .Select(cargo =>
            {
                var hasMin = GetCargoBoundingBoxMin(doc, cargo, out var min);
                return (cargo, hasMin, min);
            })
            .Where(x => x.hasMin)
            .OrderByDescending(x => x.min.Y)
            .ThenBy(x => x.min.X)
            .ThenBy(x => x.min.Z)
            .Select(x => x.cargo)
            .FirstOrDefault();
    }

    /// <summary>
    /// The id can stop resolving between selection and lookup, so a missing object is logged and
    /// turned into a false result rather than an exception.
    /// </summary>
    private bool TryGetCargoObject(RhinoDoc doc, Guid cargoId, out RhinoObject cargoObject)
    {
        var obj = doc.Objects.FindId(cargoId);
        if (obj != null)
        {
            cargoObject = obj;
            return true;
        }

        cargoObject = null!;
        Logger.Warn($"Cargo object not found in document: {cargoId}", showInRhino: true);
        return false;
    }

    /// <summary>
    /// The accurate geometry box is used here, and its minimum is the anchor for both the live
    /// preview and the final translation, so the box corner lands exactly on the clicked point.
    /// </summary>
    private bool TryMoveWithPreview(RhinoDoc doc, RhinoObject cargoObject, Guid originalId, out Guid newId)
    {
        newId = Guid.Empty;

        var bbox = cargoObject.Geometry.GetBoundingBox(true);
        if (!bbox.IsValid)
        {
            Logger.Warn($"Invalid bounding box for cargo: {originalId}", showInRhino: true);
            return false;
        }

        var basePoint = bbox.Min;

        // Only the cargo stays selected, so it is the one object highlighted while the user picks.
        doc.Objects.UnselectAll();
        cargoObject.Select(true);
        doc.Views.Redraw();

        try
        {
            var gp = new GetPoint();
            gp.SetCommandPrompt(MovePrompt);
            gp.ConstrainToConstructionPlane(false);
            gp.SetBasePoint(basePoint, true);
            gp.DrawLineFromPoint(basePoint, true);

            // Each cursor move draws the cargo translated by the cursor offset without changing
            // the document, so nothing is committed until a point is accepted.
            gp.DynamicDraw += (_, eventArgs) =>
            {
                var xform = Transform.Translation(eventArgs.CurrentPoint - basePoint);
                eventArgs.Display.DrawObject(cargoObject, xform);
            };

            if (gp.Get() != GetResult.Point)
                return false;

            var xformMove = Transform.Translation(gp.Point() - basePoint);
            // With deleteOriginal the old object is removed and a new id is returned, and an empty
            // id means the document refused the transform.
            newId = doc.Objects.Transform(cargoObject, xformMove, deleteOriginal: true);
            if (newId == Guid.Empty)
            {
                Logger.Warn("Move failed (object may be locked / on locked layer).", showInRhino: true);
                return false;
            }

            //After cargo is moved, drop it by gravity onto the first vessel deck
            var newCargoObject = doc.Objects.FindId(newId);
            if (newCargoObject is not null)
            {
                // The first deck value returned is passed on, with 0.0 used when the document
                // lists no decks.
                var vesselDecks = DocumentUtils.GetVesselDecks(doc).ToList();
                var nearestDeck = vesselDecks.Count > 0 ? vesselDecks.First() : 0.0;
                _cargoTransformationService.MoveByGravity(doc, new List<RhinoObject> { newCargoObject }, nearestDeck, 0.1);
            }

            doc.Objects.UnselectAll();
            newCargoObject?.Select(true);
            doc.Views.Redraw();
            return true;
        }
        finally
        {
            // This runs on every exit path, including cancel and exceptions, so the view never
            // keeps a stale preview.
            doc.Views.Redraw();
        }
    }

    /// <summary>
    /// Uses the world bounding box from the utility helper and reports false on a missing object,
    /// missing geometry or an invalid box, leaving the point Unset.
    /// </summary>
    private bool GetCargoBoundingBoxMin(RhinoDoc doc, SpecialCargo cargo, out Point3d minCargoBbox)
    {
        minCargoBbox = Point3d.Unset;
        if (cargo is null) return false;

        var obj = doc.Objects.FindId(cargo.Id);
        if (obj?.Geometry is null) return false;

        var bbox = RhinoObjectUtils.GetWorldBoundingBox(obj, false, false);
        if (!bbox.IsValid) return false;

        minCargoBbox = bbox.Min;
        return minCargoBbox.IsValid && minCargoBbox != Point3d.Unset;
    }
}
