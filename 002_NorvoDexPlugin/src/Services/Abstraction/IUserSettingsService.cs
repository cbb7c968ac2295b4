using NorvoDex.Core.Dto.UserSettingDto;

namespace NorvoDex.Plugin.Services.Abstraction;

/// <summary>
/// 持久化 Plugin 的公共用户设置，Core 只负责模型，本服务只关心 JSON 文件读写。
/// </summary>
public interface IUserSettingsService
{
    /// <summary>
    /// In-memory cache, overwritten by Reload.
    /// </summary>
    UserSettings Current { get; }

    // 从 JSON 文件重新读取设置并覆盖内存缓存
    UserSettings Reload();

    // 将调用方修改完成的 UserSettings 写回 JSON
    bool Save(UserSettings settings);
}
