/*
 * Rhino command that asks the Grasshopper player service to schedule the "blockstow.gh" definition
 * for the document, and returns Failure when TrySchedule reports false.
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
public sealed class BlockStow : Command
{
    private readonly Lazy<IGrasshopperPlayerService> _grasshopperPlayerService;

    public BlockStow()
    {
        _grasshopperPlayerService = ServiceLocator.LazyGet<IGrasshopperPlayerService>();
    }

    public override string EnglishName => "Blockstow";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Success here means only that TrySchedule returned true.
        if (!_grasshopperPlayerService.Value.TrySchedule(doc, "blockstow.gh"))
            return Result.Failure;
        return Result.Success;
    }
}
