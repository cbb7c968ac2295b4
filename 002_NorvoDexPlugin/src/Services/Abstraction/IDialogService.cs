using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Dto.LayoutPrintDto;
using NorvoDex.Core.Models.Cargo;
using Rhino;

namespace NorvoDex.Plugin.Services.Abstraction;

/// <summary>
/// 弹窗服务，封装 Plugin 的系统对话框交互。
/// </summary>
public interface IDialogService
{
    /// <summary>
    /// 显示 Rhino 布局打印参数界面。
    /// </summary>
    LayoutPrintJob? ShowPrintLayoutsDialog(IReadOnlyList<LayoutPrintInfo> layouts, string documentPath);

    /// <summary>
    /// 显示打开 Excel 文件的对话框。
    /// </summary>
    bool ShowImportPackingListDialog(DocumentContext documentContext);

    /// <summary>
    /// 显示货物吊点编辑弹窗。
    /// </summary>
    bool ShowLiftingPointEditor(RhinoDoc doc, SpecialCargo cargo);

    /// <summary>
    /// 显示吊具吊点选择弹窗。
    /// </summary>
    void ShowSpreaderLiftingPointSelector(RhinoDoc doc, SpecialCargo cargo, SpreaderOptionItem spreader, double topWireLengthMm);
}
