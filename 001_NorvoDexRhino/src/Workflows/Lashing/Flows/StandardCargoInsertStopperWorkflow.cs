/*
 * Defines stopper insertion on Standard cargo as four ordered steps: wrap the cargo, capture the
 * minimum Z snapshot, insert the stoppers, then restore minimum Z.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using NorvoDex.Core.Constants;
using NorvoDex.Rhino.Workflows.Lashing.Steps;

namespace NorvoDex.Rhino.Workflows.Lashing.Flows;

/// <summary>
/// Insert stoppers on StandardCargo.
/// </summary>
[ExcludeFromCodeCoverage]
public sealed class StandardCargoInsertStopperWorkflow : ICargoLashingWorkflow
{
    /// <summary>
    /// The list is static, so every workflow object shares the same step instances.
    /// </summary>
    private static readonly IReadOnlyList<ICargoLashingWorkflowStep> StepList =
    [
        new CargoWrapWithLashingStep(),
        new CaptureMinZSnapshotStep(),
        new StandardCargoInsertStopperStep(),
        new RestoreMinZFromSnapshotStep()
    ];

    public string Name => "StandardCargo.InsertStopper";
    public CargoType CargoType => CargoType.Standard;
    public IReadOnlyList<ICargoLashingWorkflowStep> Steps => StepList;
}
