/*
 * Progress steps for layout printing, plus markers for suspending and restoring redraw.
 */
namespace NorvoDex.Plugin.Services;

/// <summary>
/// 布局打印工作流的细粒度进度步骤。
/// </summary>
public enum LayoutPrintStep
{
    UnlockLayers,
    GmCalculation,
    MakeLayout,
    ExportPdf,
    RestoreLayers,

    SuspendRedraw,
    RestoreRedraw,

}
