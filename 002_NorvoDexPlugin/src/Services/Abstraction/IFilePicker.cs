namespace NorvoDex.Plugin.Services.Abstraction;

/// <summary>
/// 文件选择服务，封装桌面目录文件的打开对话框。
/// </summary>
public interface IFilePicker
{
    /// <summary>
    /// 打开文件选择器并返回用户选择的 Excel 文件路径。
    /// </summary>
    string PickPackingListFile();
}
