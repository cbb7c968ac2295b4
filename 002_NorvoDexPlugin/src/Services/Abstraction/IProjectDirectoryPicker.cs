namespace NorvoDex.Plugin.Services.Abstraction;

/// <summary>
/// 目录选择服务，封装文件夹选择对话框。
/// </summary>
public interface IProjectDirectoryPicker
{
    /// <summary>
    /// 打开目录选择器并返回用户选择的目录路径。
    /// </summary>
    /// <param name="initialDirectory">初始目录路径。</param>
    string PickDirectory(string initialDirectory);
}
