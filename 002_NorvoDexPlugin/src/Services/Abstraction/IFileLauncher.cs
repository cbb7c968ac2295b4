namespace NorvoDex.Plugin.Services.Abstraction;

/// <summary>
/// 使用 Windows 默认应用打开文件或网页。
/// </summary>
public interface IFileLauncher
{
    /// <summary>
    /// Accepts a file path or a web address and hands it to the default Windows application.
    /// </summary>
    void Open(string filePath);
}
