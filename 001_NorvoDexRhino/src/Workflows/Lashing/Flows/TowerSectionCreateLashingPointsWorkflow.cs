/*
 * Defines lashing point creation on a TowerSection as two ordered steps: wrap the cargo, then
 * create the lashing points.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using NorvoDex.Core.Constants;
using NorvoDex.Rhino.Workflows.Lashing.Steps;

namespace NorvoDex.Rhino.Workflows.Lashing.Flows;

/// <summary>
/// Create lashing points on a TowerSection.
/// </summary>
[ExcludeFromCodeCoverage]
public sealed class TowerSectionCreateLashingPointsWorkflow : ICargoLashingWorkflow
{
    /// <summary>
    /// Unlike the insert workflows, this sequence has no capture and restore of minimum Z around
    /// its main step.
    /// </summary>
    private static readonly IReadOnlyList<ICargoLashingWorkflowStep> StepList =
    [
        new CargoWrapWithLashingStep(),
        new TowerSectionCreateLashingPointsStep()
    ];

    public string Name => "TowerSection.CreateLashingPoints";
    public CargoType CargoType => CargoType.TowerSection;
    public IReadOnlyList<ICargoLashingWorkflowStep> Steps => StepList;
}
