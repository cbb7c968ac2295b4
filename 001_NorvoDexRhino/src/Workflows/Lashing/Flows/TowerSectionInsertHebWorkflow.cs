/*
 * Defines HEB insertion on a TowerSection as four ordered steps: wrap the cargo, capture the
 * minimum Z snapshot, insert the HEBs, then restore minimum Z.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using NorvoDex.Core.Constants;
using NorvoDex.Rhino.Workflows.Lashing.Steps;

namespace NorvoDex.Rhino.Workflows.Lashing.Flows;

/// <summary>
/// Insert HEBs on a TowerSection.
/// </summary>
[ExcludeFromCodeCoverage]
public sealed class TowerSectionInsertHebWorkflow : ICargoLashingWorkflow
{
    /// <summary>
    /// The restore step comes after the insertion, so it relies on the snapshot taken by the second
    /// step.
    /// </summary>
    private static readonly IReadOnlyList<ICargoLashingWorkflowStep> StepList =
    [
        new CargoWrapWithLashingStep(),
        new CaptureMinZSnapshotStep(),
        new TowerSectionInsertHebStep(),
        new RestoreMinZFromSnapshotStep()
    ];

    public string Name => "TowerSection.InsertHeb";
    public CargoType CargoType => CargoType.TowerSection;
    public IReadOnlyList<ICargoLashingWorkflowStep> Steps => StepList;
}
