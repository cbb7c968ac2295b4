using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NorvoDex.Core.Utils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Utils;

public static class DocumentUtils
{
    /// <summary>
    /// Finds hydrostatic Report Rhino Block and get InstanceObject.
    /// </summary>
    /// <param name="doc"></param>
    /// <returns></returns>
    public static InstanceObject? FindHydrostaticReportInstanceObject(RhinoDoc doc)
    {
        // Throws when the definition is missing but returns null when it exists with no placed
        // instance.
        var reportHydrostaticsBlock =
            doc.InstanceDefinitions.Find("Report_Hydrostatics")
            ?? throw new Exception(
                "Hydrostatic Report Block not found. Rename imported File containing the Hydrostatic Report to Report_Hydrostatics.3dm"
            );

        // Only the first reference is used when several instances exist.
        return reportHydrostaticsBlock.GetReferences(0).FirstOrDefault();
    }

    /// <summary>
    /// This method is used to find Compartment Report Rhino block and get instanceobject.
    /// </summary>
    /// <param name="doc"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    public static InstanceObject? FindCompartmentReportInstanceObject(RhinoDoc doc)
    {
        var reportHydrostaticsBlock =
            doc.InstanceDefinitions.Find("Report_Compartments")
            ?? throw new Exception(
                "Compartment Report Block not found. Rename imported File containing the Compartment Report to Report_Compartments.3dm"
            );
        return reportHydrostaticsBlock.GetReferences(0).FirstOrDefault();
    }

    /// <summary>
    /// Retrieves the minimum and maximum points of the vessel from the specified Rhino document.
    /// </summary>
    /// <remarks>The method expects the Rhino document to contain specific keys that define the minimum and
    /// maximum points of the vessel. If these keys are missing or improperly formatted, default points (0, 0, 0) will
    /// be returned.</remarks>
    /// <param name="doc">The Rhino document from which the vessel's minimum and maximum points are retrieved.</param>
    /// <param name="minPoint">When the method returns, contains the minimum point of the vessel as a <see cref="Point3d"/>.</param>
    /// <param name="maxPoint">When the method returns, contains the maximum point of the vessel as a <see cref="Point3d"/>.</param>
    public static void GetVesselMinMaxPointCoordinate(
        RhinoDoc doc,
        out Point3d minPoint,
        out Point3d maxPoint
    )
    {
        try
        {
            // Expects "x,y,z" with invariant-culture numbers, e.g. "0,-12.5,3". A missing key or
            // fewer than three parts ends in the catch.
            var shipMinPoint = GetDocumentKeyValue(doc, "Ship_MinPoint").Split(
                [","],
                StringSplitOptions.RemoveEmptyEntries
            );
            var shipMaxPoint = GetDocumentKeyValue(doc, "Ship_MaxPoint").Split(
                [","],
                StringSplitOptions.RemoveEmptyEntries
            );

            minPoint = new Point3d(
                double.Parse(shipMinPoint[0].Trim(), CultureInfo.InvariantCulture),
                double.Parse(shipMinPoint[1].Trim(), CultureInfo.InvariantCulture),
                double.Parse(shipMinPoint[2].Trim(), CultureInfo.InvariantCulture)
            );

            maxPoint = new Point3d(
                double.Parse(shipMaxPoint[0].Trim(), CultureInfo.InvariantCulture),
                double.Parse(shipMaxPoint[1].Trim(), CultureInfo.InvariantCulture),
                double.Parse(shipMaxPoint[2].Trim(), CultureInfo.InvariantCulture)
            );
        }
        catch (Exception)
        {
            Logger.Error("Ship min and max points is not configured!");

            // Both points fall back to the origin together, even when only one value was bad.
            minPoint = new Point3d(0, 0, 0);
            maxPoint = new Point3d(0, 0, 0);
        }
    }

    /// <summary>
    /// Retrieves the deck heights of a vessel from a specified Rhino document.
    /// </summary>
    /// <remarks>The method expects the document to have a key "Ship_DeckHeights" containing a
    /// comma-separated string of numeric values representing the deck heights of the vessel. 
    /// Any empty or invalid entries in the string will be ignored.</remarks>
    /// <param name="doc">The Rhino document from which to retrieve the deck heights.</param>
    public static IEnumerable<double> GetVesselDecks(this RhinoDoc doc)
    {
        var deckHeights = new List<double>();
        var deckValues = GetDocumentKeyValue(doc, "Ship_DeckHeights");

        try
        {
            // Split the string and parse as double
            var parsedValues = deckValues.Split(
                [","],
                StringSplitOptions.RemoveEmptyEntries
            );
            foreach (var deck in parsedValues)
            {
                if (ParseUtils.TryParseDoubleInvariant(deck.Trim(), out var value))
                {
                    deckHeights.Add(value);
                }
            }
        }
        catch (Exception)
        {
            Logger.Error("Invalid deck heights configuration!");
        }
        return deckHeights;
    }

    /// <summary>
    /// Retrieves the value associated with the specified key from the Rhino document's string storage.
    /// </summary>
    /// <remarks>This method is a utility for accessing custom key-value pairs stored in the Rhino document.</remarks>
    /// <param name="doc">The Rhino document from which to retrieve the key value.</param>
    /// <param name="key">The key whose associated value is to be retrieved.</param>
    /// <returns>The value associated with the specified key, or an empty string if the document is <see langword="null"/>,
    /// the key is empty or the key does not exist.</returns>
    public static string GetDocumentKeyValue(RhinoDoc doc, string key)
    {
        if (doc == null || string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }

        return doc.Strings.GetValue(key) ?? string.Empty;
    }

    public static double GetDocumentDoubleValue(RhinoDoc doc, string key)
    {
        // A missing key reads as an empty string and goes through the parser's default path.
        return ParseUtils.ParseDoubleInvariantOrDefault(GetDocumentKeyValue(doc, key));
    }

    public static void UpdateConstructionPlane(RhinoDoc doc, string viewName, double targetHeight)
    {
        if (doc == null || string.IsNullOrWhiteSpace(viewName))
        {
            return;
        }

        var view = doc.Views.Find(viewName, true);
        if (view == null)
        {
            Logger.Warn($"{viewName} view not found while updating construction plane.");
            return;
        }

        var cp = view.ActiveViewport.GetConstructionPlane();
        var plane = cp.Plane;
        // Only moves the plane when it differs by more than model tolerance, so repeated calls do
        // not reset the viewport.
        if (Math.Abs(plane.OriginZ - targetHeight) > doc.ModelAbsoluteTolerance)
        {
            plane.OriginZ = targetHeight;
            cp.Plane = plane;
            view.ActiveViewport.SetConstructionPlane(cp);
        }
    }

    public static void SetPairKeyValue(RhinoDoc doc, string key, string value)
    {
        if (doc == null || string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        // Null becomes an empty string so the stored entry always exists.
        if (string.IsNullOrEmpty(value))
        {
            value = string.Empty;
        }

        doc.Strings.SetString(key, value);
    }
}
