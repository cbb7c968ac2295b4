using Rhino;

namespace NorvoDex.Plugin.Services.Abstraction;

/// <summary>
/// 打开装载手册，不直接依赖页面实例或 Rhino 命令入口。
/// </summary>
public interface ILoadingManualService
{
    /// <summary>
    /// Needs the current document but no page or command instance.
    /// </summary>
    void Open(RhinoDoc doc);
}
