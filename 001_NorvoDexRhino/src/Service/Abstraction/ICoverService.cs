/*
 * Contract that loads the document's covers for a requested cover type as a read-only list.
 */
using NorvoDex.Core.Constants;
using NorvoDex.Core.Models;
using Rhino;
using System.Collections.Generic;

namespace NorvoDex.Rhino.Service.Abstraction;

public interface ICoverService
{
    IReadOnlyList<Cover> LoadCovers(RhinoDoc doc, CoverType requestCoverType);
}
