using Rhino;

namespace NorvoDex.Plugin.Services.Abstraction;

/// <summary>
/// 创建船舶项目模型文件及相关文件夹，并更新 Rhino 文档记录。
/// </summary>
public interface IProjectCreationService
{
    /// <summary>
    /// 创建船舶项目模型，并将结果写入 Rhino 文档记录。
    /// </summary>
    (bool Success, string ProjectFilePath, string ErrorMessage) Create(RhinoDoc doc);
}
