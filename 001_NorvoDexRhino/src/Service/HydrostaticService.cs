/*
 * Gathers the inputs that a hydrostatic calculation reads from a Rhino document and writes results
 * back into report blocks. Cargo, crane and cover data come from the injected services. Loaded
 * cargo is filtered in one shared iterator, and crane state is checked before any masses are
 * returned. Report user strings are read from and written to block instances that DocumentUtils
 * finds. The GZ curve is redrawn in the page view that holds the hydrostatic report block.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;

using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Dto.Hydrostatic;
using NorvoDex.Core.Models;
using NorvoDex.Core.Models.Cargo;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Service.HydrostaticHelper;
using NorvoDex.Rhino.Utils;
using NorvoDex.Rhino.Utils.CargoUtils;

using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Service;

public sealed class HydrostaticService : IHydrostaticService
{
    private readonly ICargoService _cargoService;
    private readonly ICraneInfoService _craneInfoService;
    private readonly ICoverService _coverService;

    public HydrostaticService(ICargoService cargoService, ICraneInfoService craneInfoService, ICoverService coverService)
    {
        _cargoService = cargoService ?? throw new ArgumentNullException(nameof(cargoService));
        _craneInfoService = craneInfoService ?? throw new ArgumentNullException(nameof(craneInfoService));
        _coverService = coverService ?? throw new ArgumentNullException(nameof(coverService));
    }

    /// <summary>
    /// Returns the weight of each loaded cargo, its world CoG scaled by 1/1000, and whether it is
    /// wind influenced. The cargo that active cranes are lifting is left out, because crane hook
    /// loads are reported separately by GetJibAndHookMassesByCrane.
    /// </summary>
    public List<(double Mass, Point3d CoG, bool IsHanging)> GetLoadedCargoMasses(RhinoDoc doc)
    {
        var result = new List<(double, Point3d, bool)>();
        var activeLiftingCargoId = Guid.Empty;

        // Only active cranes are checked here. Each one must lift a valid cargo with a positive
        // hook load, and all of them must lift the same cargo. For example, two active cranes both
        // on cargo A pass, but cranes on A and B throw.
        foreach (var crane in _craneInfoService.LoadCranes(doc).Where(crane => crane.IsActive))
        {
            if (crane.LiftingCargoId == Guid.Empty || !_cargoService.IsValidCargo(doc, crane.LiftingCargoId, out _, out _))
            {
                throw new InvalidDataException($"Active crane {crane.Id} has invalid lifting cargo id '{crane.LiftingCargoId}'.");
            }

            if (crane.HookLoad <= 0)
            {
                throw new InvalidDataException($"Active crane {crane.Id} must have a hook load greater than zero.");
            }

            if (activeLiftingCargoId != Guid.Empty && activeLiftingCargoId != crane.LiftingCargoId)
            {
                throw new InvalidDataException($"Active cranes cannot lift different cargoes '{activeLiftingCargoId}' and '{crane.LiftingCargoId}' at the same time.");
            }

            // Stays Guid.Empty when no crane is active, so no loaded cargo is skipped below.
            activeLiftingCargoId = crane.LiftingCargoId;
        }

        foreach (var cargo in LoadedCargoInstances(doc))
        {
            if (cargo.Id == activeLiftingCargoId)
            {
                continue;
            }

            // The third tuple value is true only for cargo at deck or hatch height, so the
            // wind heeling calculation can select it.
            var isWindInfluenced = ((VerticalCargoPosition)CargoUtils.GetVerticalPosition(doc, cargo.WorldCog.Z))
                                   is VerticalCargoPosition.Deck or VerticalCargoPosition.Hatch;

            result.Add((cargo.Weight, cargo.WorldCog / 1000, isWindInfluenced));
        }

        return result;
    }

    /// <summary>
    /// Lists every crane, active or not, with its jib mass and CoG. The hook entry is null unless
    /// the crane has a positive hook load and a valid hook CoG. Both CoGs are scaled by 1/1000, as
    /// in GetLoadedCargoMasses.
    /// </summary>
    public List<(int CraneId, (double Mass, Point3d CoG) JibMass, (double Mass, Point3d CoG)? HookMass)> GetJibAndHookMassesByCrane(RhinoDoc doc)
    {
        var result = new List<(int CraneId, (double Mass, Point3d Cog) jib, (double Mass, Point3d Cog)? hook)>();
        foreach (var crane in _craneInfoService.LoadCranes(doc))
        {
            if (crane.IsActive && crane.LiftingCargoId == System.Guid.Empty)
            {
                throw new InvalidDataException($"Active crane {crane.Id} must have a lifting cargo id.");
            }

            if (crane is not null && crane.IsActive && crane.HookLoad <= 0)
            {
                throw new InvalidDataException($"Active crane {crane.Id} must have a hook load greater than zero.");
            }

            // This check runs for every crane, not only active ones, so any crane without a
            // positive jib weight or a valid jib CoG aborts the whole list.
            if (crane.JibWeightTons <= 0 || (!crane.CurrentJibCog.IsValid))
            {
                throw new InvalidDataException($"Active crane {crane.Id} must have a valid jib weight and cog.");
            }


            var jib = (crane.JibWeightTons, crane.CurrentJibCog / 1000);

            (double Mass, Point3d Cog)? hook = null;
            if (crane.HookLoad > 0)
            {
                if (crane.CurrentHookLoadCog.IsValid)
                {
                    hook = (crane.HookLoad, crane.CurrentHookLoadCog / 1000);
                } 
            }
            result.Add((crane.Id, jib, hook));
        }

        return result;
    }

    public TransverseWindAreaResult CalculateTransverseWindArea(
        RhinoDoc doc,
        bool drawAreaAndCentroid = false,
        bool redraw = false)
    {
        // The loaded cargo sequence is lazy, so it is only enumerated inside the helper, and there
        // it is filtered by LoadCargos on each pass.
        IEnumerable<SpecialCargo> cargos = LoadedCargoInstances(doc);
        var cranes = _craneInfoService.LoadCranes(doc);

        return CargoWindAreaHelper.CalculateTransverseWindArea(doc, cargos, cranes, drawAreaAndCentroid, redraw);
    }

    /// <summary>
    /// Unlike the cargo and crane CoGs, cover CoGs are passed on without the 1/1000 scaling.
    /// </summary>
    public List<(double Mass, Point3d CoG)> GetTweendeckMasses(RhinoDoc doc)
    {
        var loadedTweendecks = _coverService.LoadCovers(doc, CoverType.TweenDeck);
        return loadedTweendecks.Select(tweendeck => (tweendeck.Weight, tweendeck.CogWorldMeters)).ToList();
    }

    public NameValueCollection GetTankBlockUserStrings(RhinoDoc doc)
    {
        var instanceObject = DocumentUtils.FindHydrostaticReportInstanceObject(doc);
        // A missing block or missing attributes gives an empty collection instead of an exception,
        // so callers can always index the result.
        if (instanceObject?.Attributes == null)
        {
            Logger.Error("Hydrostatic: vessel block not found; returning empty tank attributes.");
            return new NameValueCollection();
        }
        return instanceObject.Attributes.GetUserStrings() ?? new NameValueCollection();
    }

    /// <summary>
    /// Writes the same keys to two blocks: first the hydrostatic report block, then the compartment
    /// report block. If the second block is missing, the first one keeps the new values.
    /// </summary>
    public void SetTankBlockUserStrings(RhinoDoc doc, NameValueCollection userStrings)
    {
        if (userStrings == null)
            return;

        var instanceObject = DocumentUtils.FindHydrostaticReportInstanceObject(doc);

        if (instanceObject == null)
        {
            Logger.Error("Hydrostatic: vessel block not found; cannot write tank attributes.");
            return;
        }

        // The attributes are changed on a duplicate and committed through ModifyAttributes, so the
        // change goes through the document's object table.
        var attrs = instanceObject.Attributes.Duplicate();
        foreach (var key in userStrings.AllKeys)
        {
            // Null or empty keys are skipped, because SetUserString needs a key. Keys that are
            // already on the block but absent from the collection stay unchanged.
            if (string.IsNullOrEmpty(key))
                continue;
            attrs.SetUserString(key, userStrings[key]);
        }
        doc.Objects.ModifyAttributes(instanceObject, attrs, true);

        var compartmentReport = DocumentUtils.FindCompartmentReportInstanceObject(doc);

        if (compartmentReport == null)
        {
            Logger.Error("Compartment Report block not found; cannot write tank attributes.");
            return;
        }
        attrs = compartmentReport.Attributes.Duplicate();
        foreach (var key in userStrings.AllKeys)
        {
            if (string.IsNullOrEmpty(key))
                continue;
            attrs.SetUserString(key, userStrings[key]);
        }
        doc.Objects.ModifyAttributes(compartmentReport, attrs, true);
    }
    
    /// <summary>
    /// Uses the document's Ship_Type value as the search hint for hydrostatic.json, and returns the
    /// folder that contains the file found.
    /// </summary>
    public string GetPathOfShipDirectory(RhinoDoc doc)
    {

        var shipDefinitionPath = DocumentUtils.GetDocumentKeyValue(doc, "Ship_Type");

        if (string.IsNullOrWhiteSpace(shipDefinitionPath))
        {
            throw new InvalidOperationException(
                "Ship type (Ship_Type) is not configured in the document.");
        }

        if (!FileUtils.TryFindFilePath("hydrostatic.json", out var fullPath, shipDefinitionPath) || string.IsNullOrEmpty(fullPath))
        {
            throw new InvalidOperationException("Check the Rhino file search paths!");
        }

        return Path.GetDirectoryName(fullPath)!;
    }

    private IEnumerable<SpecialCargo> LoadedCargoInstances(RhinoDoc doc)
    {
        foreach (var cargo in _cargoService.LoadCargos(doc))
        {
            if (cargo.Loaded)
            {
                yield return cargo;
            }
        }
    }

    /// <summary>
    /// Replaces the GZ chart curve: each x in angles is a heel angle in degrees, and gz at the same
    /// index is the lever in metres. gz must be at least as long as angles.
    /// </summary>
    public void UpdateGZCurve(RhinoDoc doc, double[] angles, double[] gz)
    {
        var settings = new ObjectEnumeratorSettings { NameFilter = "gzCurve" };

        // Existing curves named gzCurve are deleted first, so they are gone even when the method
        // later returns early without drawing.
        foreach (var curveObj in doc.Objects.GetObjectsByType<CurveObject>(settings))
        {
            doc.Objects.Delete(curveObj, true);
        }

        var instanceObject = DocumentUtils.FindHydrostaticReportInstanceObject(doc);

        if (instanceObject == null)
        {
            Logger.Error("Hydrostatic: vessel block not found; cannot update curve.");
            return;
        }

        var instanceDefinition = doc.InstanceDefinitions[instanceObject.InstanceDefinition.Index];
        var pointZero = Point3d.Unset;
        var point70Degree = Point3d.Unset;
        var point2m = Point3d.Unset;

        // Reads three named reference points from the block definition. Each is moved by the
        // instance transform so that it lands where the block is placed.
        foreach (var obj in instanceDefinition.GetObjects())
        {
            var rhinoObject = doc.Objects.FindId(obj.Id);
            if (rhinoObject == null)
                continue;

            if (!(rhinoObject is PointObject pointObject))
                continue;

            switch (rhinoObject.Attributes.Name)
            {
                case "point70degrees":
                {
                    point70Degree = instanceObject.InstanceXform * pointObject.PointGeometry.Location;
                    break;
                }
                case "point2m":
                {
                    point2m = instanceObject.InstanceXform * pointObject.PointGeometry.Location;
                    break;
                }
                case "originChart":
                {
                    pointZero = instanceObject.InstanceXform * pointObject.PointGeometry.Location;
                    break;
                }
            }
        }

        if (pointZero == Point3d.Unset || point70Degree == Point3d.Unset || point2m == Point3d.Unset)
            throw new Exception("point 'originChart', 'point70degrees' or 'point2m' not found in Block");

        var points = new Point3d[angles.Length];
        for (var i = 0; i < angles.Length; i++)
            points[i] = new Point3d(angles[i], gz[i], 0);

        var curve = Curve.CreateInterpolatedCurve(points, 3);

        if (curve == null)
            throw new Exception("Could not create Curve.");

        // Chart units per degree and per metre, taken from the reference points. For example,
        // originChart at x=10 and point70degrees at x=150 give xScale = 140/70 = 2, so 35° lies 70
        // units right of the origin.
        var xScale = (point70Degree.X - pointZero.X) / 70;
        var yScale = (point2m.Y - pointZero.Y) / 2;

        // Scales about the chart origin plane. The z factor of 1 leaves the flat curve unchanged
        // in z.
        var transform = Transform.Scale(new Plane(pointZero, Vector3d.XAxis, Vector3d.YAxis), xScale, yScale, 1);

        curve.Transform(transform);

        // Moves the curve so that its first point sits on the chart origin, whatever the first
        // angle and GZ were.
        var translate = Transform.Translation(pointZero - curve.PointAtStart);

        curve.Transform(translate);

        RhinoView rhinoView = null;
        var rhinoViewportId = Guid.Empty;
        // The curve can only be placed on the page that holds the block. A block in model space
        // never finds a view, so nothing is drawn.
        if (instanceObject.Attributes.Space == ActiveSpace.PageSpace)
        {
            rhinoViewportId = instanceObject.Attributes.ViewportId;
            var pageViews = doc.Views.GetPageViews();
            foreach (var view in pageViews)
            {
                if (view.MainViewport.Id == rhinoViewportId)
                {
                    rhinoView = view;
                    break;
                }
            }
        }

        if (rhinoView == null)
        {
            Logger.Error("Hydrostatic: page view of vessel block not found; cannot update curve.");
            return;
        }

        var rhinoCurveObjectAttributes = new ObjectAttributes
        {
            Name = "gzCurve",
            Space = ActiveSpace.PageSpace,
            ViewportId = rhinoView.MainViewport.Id
        };

        doc.Objects.AddCurve(curve, rhinoCurveObjectAttributes);
        rhinoView.Redraw();
    }

    public void WriteCommandLineReport(string report)
    {
        RhinoApp.WriteLine(report);
    }

    /// <summary>
    /// The transverse wind area of the loaded cargo above the highest deck, in m², worked out
    /// from the document as it is now.
    /// </summary>
    double IHydrostaticService.GetCargoWindArea(RhinoDoc doc)
    {
        // Recomputes the area from the document on each call, with no drawing or redraw.
        return CalculateTransverseWindArea(doc).AreaSquareMeters;
    }

    /// <summary>
    /// The height of that area's centroid in metres, 0 when there is no area.
    /// </summary>
    double IHydrostaticService.GetCargoWindAreaZ(RhinoDoc doc)
    {
        return CalculateTransverseWindArea(doc).CentroidZMeters ?? 0D;
    }
}
