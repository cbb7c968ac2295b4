/*
 * Rhino command that asks the loading manual service to open for the document, and returns Failure
 * if that call throws.
 */
using System;
using System.Collections.Immutable;
using NorvoDex.Plugin.Services;
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorvoDex.Plugin.Commands.Hydrostatic;

public sealed class OpenLoadingManual : Command
{
    /// <summary>
    /// A field initializer creates the lazy lookup, so the command has no explicit constructor.
    /// </summary>
    private readonly Lazy<ILoadingManualService> _loadingManualService =
        ServiceLocator.LazyGet<ILoadingManualService>();

    public override string EnglishName => "OpenLoadingManual";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        try
        {
            _loadingManualService.Value.Open(doc);
            return Result.Success;
        }
        catch (Exception)
        {
            return Result.Failure;
        }
    }
}
