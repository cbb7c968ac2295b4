/*
 * Defines the Standard cargo lashing workflow as a fixed sequence: wrap the cargo, capture a
 * minimum Z snapshot, create the lashings, then restore minimum Z from that snapshot.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using NorvoDex.Core.Constants;
using NorvoDex.Rhino.Workflows.Lashing.Steps;

namespace NorvoDex.Rhino.Workflows.Lashing.Flows;

/// <summary>
/// Create and replace lashing points on StandardCargo.
/// </summary>
[ExcludeFromCodeCoverage]
public sealed class StandardCargoCreateLashingWorkflow : ICargoLashingWorkflow
{
    /// <summary>
    /// The list is static, so every workflow object shares the same step instances.
    /// </summary>
    private static readonly IReadOnlyList<ICargoLashingWorkflowStep> StepList =
    [
        new CargoWrapWithLashingStep(),
        new CaptureMinZSnapshotStep(),
        new StandardCargoCreateLashingStep(),
        new RestoreMinZFromSnapshotStep()
    ];

    public string Name => "StandardCargo.UpsertLashings";
    public CargoType CargoType => CargoType.Standard;
    public IReadOnlyList<ICargoLashingWorkflowStep> Steps => StepList;
}
