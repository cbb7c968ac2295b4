/*
 * Wraps a failure in the print-layouts workflow together with the step that raised it, and gives
 * each step a readable label for the message.
 */
namespace NorvoDex.Plugin.Services;

/// <summary>
/// Indicates which part of the GM, layout, and PDF export orchestration failed.
/// </summary>
public sealed class LayoutPrintStepException : Exception
{
    /// <summary>
    /// For MakeLayout with the inner message X, the message reads "Print layouts failed at 'Make
    /// Layout': X", and the inner exception is kept.
    /// </summary>
    public LayoutPrintStepException(LayoutPrintStep step, Exception innerException)
        : base(FormattableString.Invariant(
            $"Print layouts failed at '{GetStepName(step)}': {innerException.Message}"),
            innerException)
    {
        Step = step;
    }

    public LayoutPrintStep Step { get; }

    /// <summary>
    /// Values without a label fall back to the enum member's own name.
    /// </summary>
    public static string GetStepName(LayoutPrintStep step) => step switch
    {
        LayoutPrintStep.UnlockLayers => "Unlock layers",
        LayoutPrintStep.GmCalculation => "GM calculation",
        LayoutPrintStep.MakeLayout => "Make Layout",
        LayoutPrintStep.ExportPdf => "Export PDF",
        LayoutPrintStep.RestoreLayers => "Restore layer locks",
        LayoutPrintStep.SuspendRedraw => "Suspend screen redraw",
        LayoutPrintStep.RestoreRedraw => "Restore screen redraw",
        _ => step.ToString()
    };
}
