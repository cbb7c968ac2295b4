using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.WorkflowDto;

namespace NorvoDex.Rhino.Workflows.CraneRigging.Steps;

public sealed class ValidateRiggingInputStep : ICraneRiggingWorkflowStep
{
    public string Name => "ValidateRiggingInput";

    public CraneRiggingStepResult Execute(CraneRiggingWorkflowContext context)
    {
        // The order of checks decides which error the user sees first when several inputs are
        // wrong.
        var cargo = context.ValidateTargetInstance();
        if (cargo == null)
            return CraneRiggingStepResult.Fail($"Cargo '{context.CargoId}' not found in document.");

        if (!context.CargoService.IsValidCargo(context.Doc, cargo))
            return CraneRiggingStepResult.Fail($"Cargo '{context.CargoId}' is not a valid cargo for rigging.");

        if (context.CraneInfoService.FindCraneById(context.Doc, context.CraneId) == null)
            return CraneRiggingStepResult.Fail($"Crane '{context.CraneId}' not found.");

        if (context.Input.SlingLengthToCargoMm <= 0)
            return CraneRiggingStepResult.Fail("Sling length to cargo must be positive.");

        // One and three spreader rigging hang from a top spreader, so one must be selected.
        if (context.Input.RiggingType is RiggingType.OneSpreader or RiggingType.ThreeSpreaders && context.Input.TopSpreader == null)
            return CraneRiggingStepResult.Fail("No top spreader selected.");

        // Every type except slings only has a sling between a spreader and the hook.
        if (context.Input.RiggingType != RiggingType.SlingsOnly && context.Input.SlingLengthSpreaderToHookMm <= 0)
            return CraneRiggingStepResult.Fail("Sling length spreader to hook must be positive.");

        // Only two and three spreader rigging use a lower spreader.
        if (context.Input.RiggingType is RiggingType.TwoSpreaders or RiggingType.ThreeSpreaders
            && context.Input.CraneSpreader == null)
            return CraneRiggingStepResult.Fail("No lower spreader selected.");

        // Only three spreader rigging has a sling between the top and lower spreaders.
        if (context.Input.RiggingType == RiggingType.ThreeSpreaders && context.Input.SlingLengthTopToLowerMm <= 0)
            return CraneRiggingStepResult.Fail("Sling length top to lower must be positive.");

        return CraneRiggingStepResult.Ok();
    }
}
