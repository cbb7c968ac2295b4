/*
 * Rhino command that schedules the "chainsforlines.gh" Grasshopper definition through the lazily
 * resolved player service.
 */
using System;
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Plugin.Services;
using Rhino;
using Rhino.Commands;

namespace NorvoDex.Plugin.Commands.Grasshopper;

public sealed class ChainsForLines : Command
{
    private readonly Lazy<IGrasshopperPlayerService> _grasshopperPlayerService;

    public ChainsForLines()
    {
        _grasshopperPlayerService = ServiceLocator.LazyGet<IGrasshopperPlayerService>();
    }

    public override string EnglishName => "ChainsForLines";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // When TrySchedule returns false, the command returns Failure and writes no message of its
        // own.
        if (!_grasshopperPlayerService.Value.TrySchedule(doc, "chainsforlines.gh"))
            return Result.Failure;

        return Result.Success;
    }
}
