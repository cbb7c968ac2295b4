/*
 * Defines chain insertion on a TowerSection as four ordered steps: wrap the cargo, capture the
 * minimum Z snapshot, insert the chains, then restore minimum Z.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using NorvoDex.Core.Constants;
using NorvoDex.Rhino.Workflows.Lashing.Steps;

namespace NorvoDex.Rhino.Workflows.Lashing.Flows;

/// <summary>
/// Insert chains on a TowerSection.
/// </summary>
[ExcludeFromCodeCoverage]
public sealed class TowerSectionInsertChainsWorkflow : ICargoLashingWorkflow
{
    /// <summary>
    /// The list is static, so every workflow object shares the same step instances.
    /// </summary>
    private static readonly IReadOnlyList<ICargoLashingWorkflowStep> StepList =
    [
        new CargoWrapWithLashingStep(),
        new CaptureMinZSnapshotStep(),
        new TowerSectionInsertChainsStep(),
        new RestoreMinZFromSnapshotStep()
    ];

    public string Name => "TowerSection.InsertChains";
    public CargoType CargoType => CargoType.TowerSection;
    public IReadOnlyList<ICargoLashingWorkflowStep> Steps => StepList;
}
