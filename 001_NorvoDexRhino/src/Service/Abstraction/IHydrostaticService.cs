using System;
using Rhino;
using Rhino.Geometry;
using System.Collections.Specialized;
using System.Collections.Generic;
using NorvoDex.Core.Dto.Hydrostatic;

namespace NorvoDex.Rhino.Service.Abstraction;

/// <summary>
/// Service responsible for hydrostatic-related operations.
/// Provides cargo mass calculations, wind area calculations, tank and ballast calculations, and related hydrostatic operations.
/// </summary>
public interface IHydrostaticService
{
    /// <summary>
    /// Gets list of loaded cargo masses with their locations for a given document.
    /// Returns a list of tuples containing (Mass in tonnes, Center of gravity Point3d, IsHanging flag).
    /// </summary>
    /// <param name="doc">The Rhino document to search for cargo</param>
    /// <returns>List of tuples containing mass, CoG, and hanging status for each cargo object</returns>
    List<(double Mass, Point3d CoG, bool IsHanging)> GetLoadedCargoMasses(RhinoDoc doc);

    /// <summary>
    /// Gets jib and hook masses for each crane.
    /// Returns a list of entries with the crane ID, the jib (Mass in tonnes, CoG) and the optional hook (Mass in tonnes, CoG).
    /// </summary>
    List<(int CraneId, (double Mass, Point3d CoG) JibMass, (double Mass, Point3d CoG)? HookMass)> GetJibAndHookMassesByCrane(RhinoDoc doc);

    /// <summary>
    /// Calculates the transverse projected wind area and centroid height for all cargo in the document.
    /// </summary>
    /// <param name="doc">The Rhino document to analyze</param>
    /// <param name="drawAreaAndCentroid">Whether to draw a polygon representing the area and centroid point</param>
    /// <param name="redraw">Whether to redraw the viewport after drawing</param>
    /// <returns>A TransverseWindAreaResult containing the projected area and centroid height</returns>
    TransverseWindAreaResult CalculateTransverseWindArea(RhinoDoc doc, bool drawAreaAndCentroid = false, bool redraw = false);

    /// <summary>
    /// Gets tweendeck masses from the document.
    /// Returns a list of tuples containing (Mass in tonnes, Center of gravity Point3d) for each tweendeck deck.
    /// </summary>
    /// <param name="doc">The Rhino document to search for tweendeck objects</param>
    /// <returns>List of tuples containing mass and CoG for each tweendeck deck</returns>
    List<(double Mass, Point3d CoG)> GetTweendeckMasses(RhinoDoc doc);

    /// <summary>
    /// Gets user text key-value pairs for ship mass items (lightship and bunker).
    /// Returns a NameValueCollection containing the user string mappings.
    /// </summary>
    /// <param name="doc">The Rhino document to get user text from</param>
    /// <returns>NameValueCollection containing user text key-value pairs</returns>
    NameValueCollection GetTankBlockUserStrings(RhinoDoc doc);

    /// <summary>
    /// Sets user text key-value pairs to the item block for ship mass items (lightship and bunker).
    /// </summary>
    /// <param name="doc">The Rhino document to set user text on</param>
    /// <param name="userStrings">NameValueCollection containing the user string key-value pairs to set</param>
    void SetTankBlockUserStrings(RhinoDoc doc, NameValueCollection userStrings);

    /// <summary>
    /// Gets the directory path of the ship document's folder.
    /// </summary>
    /// <param name="doc">The Rhino document to get the path from</param>
    /// <returns>The directory path of the document's folder</returns>
    string GetPathOfShipDirectory(RhinoDoc doc);

    /// <summary>
    /// Draws stability diagram points in the document based on angle and GZ values.
    /// </summary>
    /// <param name="doc">The Rhino document where points will be drawn</param>
    /// <param name="angles">Array of angle values (in degrees)</param>
    /// <param name="GzValues">Array of GZ values (in meters)</param>
    void UpdateGZCurve(RhinoDoc doc, double[] angles, double[] GzValues);

    /// <summary>
    /// Writes stability calculation report content to command line.
    /// </summary>
    /// <param name="report">The stability calculation report content to write</param>
    void WriteCommandLineReport(string report);

    /// <summary>
    /// Gets the cargo wind area from the document.
    /// </summary>
    /// <param name="doc">The Rhino document to get the wind area from</param>
    /// <returns>The cargo wind area value</returns>
    double GetCargoWindArea(RhinoDoc doc);

    /// <summary>
    /// Gets the cargo wind area Z coordinate from the document.
    /// </summary>
    /// <param name="doc">The Rhino document to get the wind area Z from</param>
    /// <returns>The cargo wind area Z value</returns>
    double GetCargoWindAreaZ(RhinoDoc doc);
}
