/*
 * Builds solid hatches from planar brep faces. GetOrCreateSolidHatchIndex finds or adds a hatch
 * pattern named after the fill type. CreateSolidHatchesFromBrep uses it to hatch each planar
 * face's outer boundary and yields the hatches without adding them to the document.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Utils;

public static class HatchesUtils
{
    public static int GetOrCreateSolidHatchIndex(
        RhinoDoc doc,
        HatchPatternFillType hatchType
    )
    {
        //Check All Hatch Patterns in Rhino
        var solidHatchName = doc.HatchPatterns.FindName(hatchType.ToString());

        //Check If existed solid Hatch
        if (solidHatchName != null)
        {
            return solidHatchName.Index;
        }

        //Create new Solid Hatch
        var solidHatch = new HatchPattern { Name = hatchType.ToString(), FillType = hatchType };

        // Lookup is by name only, so an existing pattern with that name is reused whatever its
        // fill type.
        return doc.HatchPatterns.Add(solidHatch);
    }

    /// <summary>
    /// As an iterator, the null check, pattern creation and logging run only when the caller
    /// enumerates.
    /// </summary>
    public static IEnumerable<Hatch> CreateSolidHatchesFromBrep(RhinoDoc doc, Brep? brep)
    {
        if (doc == null || brep == null)
        {
            Logger.Error("doc or brep is null when create hatch!");
            yield break;
        }

        var tol = doc.ModelAbsoluteTolerance;
        var hatchIndex = GetOrCreateSolidHatchIndex(doc, HatchPatternFillType.Solid);

        foreach (var face in brep.Faces)
        {
            // Faces that are not planar within model tolerance are logged and skipped.
            if (!face.TryGetPlane(out var plane, tol))
            {
                Logger.Error("brep face is missing plane!");
                continue;
            }

            // Only the outer loop is used, so holes in a face are not cut out.
            var outerLoop = face.OuterLoop?.To3dCurve();
            if (outerLoop == null || !outerLoop.IsClosed)
            {
                continue;
            }

            // Projecting onto the face plane flattens the loop so Hatch.Create receives a planar
            // closed curve.
            var curve = Curve.ProjectToPlane(outerLoop, plane);
            if (curve == null || !curve.IsClosed)
            {
                continue;
            }

            var hatches = Hatch.Create([curve], hatchIndex, 0.0, 1.0, tol);

            if (hatches == null || hatches.Length == 0)
            {
                continue;
            }

            foreach (var hatch in hatches)
            {
                yield return hatch;
            }
        }
    }
}
