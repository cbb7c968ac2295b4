/*
 * Rhino command that runs the ballast routine of the hydrostatic runner service on the active
 * document. Any exception is turned into a command-line message and a Failure result.
 */
using System;
using NorvoDex.Plugin.Services;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils.SelectionUtils;
using Rhino.Geometry;
using NorvoDex.Core.Constants;

namespace NorvoDex.Plugin.Commands.Hydrostatic;
public class Ballast : Command
{
    public static Ballast Instance { get; private set; } = null!;

    private readonly Lazy<IHydrostaticRunnerService> _hydrostaticRunnerService;

    /// <summary>
    /// The constructor stores a lazy lookup and records itself as the static Instance.
    /// </summary>
    public Ballast()
    {
        _hydrostaticRunnerService = ServiceLocator.LazyGet<IHydrostaticRunnerService>();
        Instance = this;
    }

    public override string EnglishName => "Ballast";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // The catch keeps a thrown exception from reaching Rhino, and it writes the whole
        // exception text to the command line.
        try
        {
            _hydrostaticRunnerService.Value.RunBallast(doc);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("Error running Ballast command: " + ex);
            return Result.Failure;
        }

        return Result.Success;
    }
}
