using NorvoDex.Core.Dto.LayoutPrintDto;
using Rhino;

namespace NorvoDex.Plugin.Services.Abstraction;

/// <summary>
/// 布局打印与 PDF 导出工作流入口，拥有独立 UI 所需的 Plugin 编排能力。
/// </summary>
public interface ILayoutPrintWorkflowService
{
    /// <summary>
    /// Returns a Rhino command result so a command can hand it straight back to Rhino.
    /// </summary>
    global::Rhino.Commands.Result PrintLayouts(RhinoDoc doc);

    /// <summary>
    /// 按打印任务导出 PDF。
    /// </summary>
    void ExportPdf(RhinoDoc doc, LayoutPrintJob layoutPrintJob);
}
