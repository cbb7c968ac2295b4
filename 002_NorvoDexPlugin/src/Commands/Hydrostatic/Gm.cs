/*
 * Rhino command that calls RunGm on the lazily resolved hydrostatic runner service for the
 * document. An exception is written to the command line and reported as Failure.
 */
using System;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Models;
using NorvoDex.Plugin.Services;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using NorvoDex.Rhino.Utils.SelectionUtils;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorvoDex.Plugin.Commands.Hydrostatic;
public class Gm : Command
{
    public static Gm Instance { get; private set; } = null!;

    private readonly Lazy<IHydrostaticRunnerService> _hydrostaticRunnerService;

    /// <summary>
    /// Stores a lazy service lookup and makes this object the static Instance.
    /// </summary>
    public Gm()
    {
        _hydrostaticRunnerService = ServiceLocator.LazyGet<IHydrostaticRunnerService>();
        Instance = this;
    }

    public override string EnglishName => "Gm";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // ex is written in full, including its stack trace, and the command returns Failure
        // instead of rethrowing.
        try
        {
            _hydrostaticRunnerService.Value.RunGm(doc);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("Error calculating hydrostatics: " + ex);
            return Result.Failure;
        }

        return Result.Success;
    }
}
