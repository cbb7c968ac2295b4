using System.Threading.Tasks;

namespace NorvoDex.Plugin.Services.Abstraction;

/// <summary>
/// 将后台任务让出 UI dispatcher 的短暂时间片，避免计算绑定/协议自检导致界面冻结。
/// </summary>
public interface IUiDispatcherService
{
    /// <summary>
    /// Await between chunks of background work so the UI dispatcher can run queued work.
    /// </summary>
    Task YieldBackgroundAsync();
}
