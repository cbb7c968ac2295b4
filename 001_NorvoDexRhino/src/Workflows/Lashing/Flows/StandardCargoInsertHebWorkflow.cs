/*
 * Defines HEB insertion on Standard cargo as four ordered steps: wrap the cargo, capture the
 * minimum Z snapshot, insert the HEBs, then restore minimum Z.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using NorvoDex.Core.Constants;
using NorvoDex.Rhino.Workflows.Lashing.Steps;

namespace NorvoDex.Rhino.Workflows.Lashing.Flows;

/// <summary>
/// Insert HEBs on StandardCargo.
/// </summary>
[ExcludeFromCodeCoverage]
public sealed class StandardCargoInsertHebWorkflow : ICargoLashingWorkflow
{
    /// <summary>
    /// The restore step comes after the insertion, so it relies on the snapshot taken by the second
    /// step.
    /// </summary>
    private static readonly IReadOnlyList<ICargoLashingWorkflowStep> StepList =
    [
        new CargoWrapWithLashingStep(),
        new CaptureMinZSnapshotStep(),
        new StandardCargoInsertHebStep(),
        new RestoreMinZFromSnapshotStep()
    ];

    public string Name => "StandardCargo.InsertHeb";
    public CargoType CargoType => CargoType.Standard;
    public IReadOnlyList<ICargoLashingWorkflowStep> Steps => StepList;
}
