/*
 * Builds a RiggingGeometryInput from the rigging input and from values that earlier steps stored
 * in the context, then runs the calculator chosen for the crane count and input. The result is
 * stored under "RiggingGeometryResult" for later steps. Only the lifting points are required; the
 * bounding box, centre of gravity, spreader data and tower data are optional.
 */
using System;
using System.Collections.Generic;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Core.Service.CraneRigging;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Workflows.CraneRigging.Steps;

/// <summary>
/// Calculates rigging hook points for the current selection.
/// </summary>
public sealed class CalculateRiggingGeometryStep : ICraneRiggingWorkflowStep
{
    public string Name => "CalculateRiggingGeometry";

    public CraneRiggingStepResult Execute(CraneRiggingWorkflowContext context)
    {
        // The calculator is resolved before any state is read, so an unsupported crane count or
        // rigging type fails here even when the lifting points are also missing.
        var calculator = RiggingGeometryCalculatorFactory.Resolve(context.CraneIds.Count, context.Input);

        if (calculator is null)
        {
            return CraneRiggingStepResult.Fail(
                $"Rigging geometry calculator logic for {context.CargoType}/{context.Input.RiggingType} is not implemented yet.");
        }

        if (!context.TryGetState<List<Point3d>>("LiftingPoints", out var liftingPoints))
            return CraneRiggingStepResult.Fail("Lifting points not resolved.");
        // These reads ignore their return value, so a missing or wrongly typed entry leaves the
        // default, such as Point3d (0,0,0) for the centre of gravity or null spreader data.
        context.TryGetState("CargoBBox", out BoundingBox cargoBBox);
        context.TryGetState("CargoCog", out Point3d cargoCog);
        context.TryGetState("TopSpreaderRiggingData", out SpreaderRiggingData? topSpreaderData);
        context.TryGetState("LowerSpreaderRiggingData", out SpreaderRiggingData? lowerSpreaderData);
        context.TryGetState("TowerRiggingData", out TowerRiggingData? towerData);

        try
        {
            var request = new RiggingGeometryInput
            {
                CargoType = context.CargoType,
                LiftingPoints = liftingPoints,
                SlingLengthToCargoMm = context.Input.SlingLengthToCargoMm,
                SlingLengthTopToLowerMm = context.Input.SlingLengthTopToLowerMm,
                SlingLengthSpreaderToHookMm = context.Input.SlingLengthSpreaderToHookMm,
                TopSpreaderData = topSpreaderData,
                LowerSpreaderData = lowerSpreaderData,
                TowerData = towerData,
                EnableSlingsCorrection = context.Input.EnableSlingsCorrection,
                EnableBellySlings = context.Input.EnableBellySlings,
                CargoBBox = cargoBBox,
                CargoCog = cargoCog,
                SlingLengthToleranceMm = context.Input.SlingLengthToleranceMm
            };

            var result = calculator.Calculate(request);
            context.SetState("RiggingGeometryResult", result);

            return CraneRiggingStepResult.Ok();
        }
        catch (Exception ex)
        {
            // A calculator exception becomes a failed step with its message, and no result is
            // stored.
            return CraneRiggingStepResult.Fail(ex.Message);
        }
    }
}
