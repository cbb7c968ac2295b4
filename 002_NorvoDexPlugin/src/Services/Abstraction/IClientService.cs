using Rhino;

namespace NorvoDex.Plugin.Services.Abstraction;

/// <summary>
/// 为 Station Loco 客户端提供服务接口。
/// </summary>
public interface IClientService
{
    /// <summary>
    /// 读取 Rhino 文档中手动保存的稳性导入请求，并按当前连接状态决定是否发送。
    /// </summary>
    /// <param name="doc">当前 Rhino 文档。</param>
    bool CheckStabilityRequest(RhinoDoc doc);

    /// <summary>
    /// 保存由 Station Loco 客户端查询并提交到当前 Rhino 文档的舱容/油舱状态。
    /// </summary>
    /// <param name="doc">当前 Rhino 文档。</param>
    bool SaveTankStates(RhinoDoc doc);

}
