/*
 * Rhino command that hands the "pipestow.gh" definition to the Grasshopper player service for
 * scheduling and maps the boolean result to Success or Failure.
 */
using System;
using NorvoDex.Core.Models;
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Rhino.Utils;
using NorvoDex.Rhino.Utils.SelectionUtils;
using NorvoDex.Plugin.Services;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;

namespace NorvoDex.Plugin.Commands.Grasshopper;
public sealed class PipeStow : Command
{
    private readonly Lazy<IGrasshopperPlayerService> _grasshopperPlayerService;

    public PipeStow()
    {
        _grasshopperPlayerService = ServiceLocator.LazyGet<IGrasshopperPlayerService>();
    }

    public override string EnglishName => "Pipestow";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // The player service is resolved on this first Value access, not in the constructor.
        if (!_grasshopperPlayerService.Value.TrySchedule(doc, "pipestow.gh"))
            return Result.Failure;
        return Result.Success;
    }
}
