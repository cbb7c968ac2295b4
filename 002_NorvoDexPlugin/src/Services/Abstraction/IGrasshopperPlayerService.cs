using Rhino;

namespace NorvoDex.Plugin.Services.Abstraction;

/// <summary>
/// 安排 Grasshopper 定义执行，不直接依赖 Rhino 命令入口等待执行完成。
/// </summary>
public interface IGrasshopperPlayerService
{
    /// <summary>
    /// Only schedules the definition; a true result does not mean it has already run.
    /// </summary>
    bool TrySchedule(RhinoDoc doc, string definitionFileName);
}
