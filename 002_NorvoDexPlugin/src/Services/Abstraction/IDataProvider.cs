using NorvoDex.Core.Models.Cargo;
using System.Collections.ObjectModel;

namespace NorvoDex.Plugin.Services.Abstraction;

/// <summary>
/// 货物页面的数据源服务接口，并保留常用统计属性。
/// </summary>
public interface IDataProvider
{
    /// <summary>
    /// 当前项目中的全部特种货物。
    /// </summary>
    ObservableCollection<SpecialCargo> Cargos { get; }

    /// <summary>
    /// 当前项目中的全部特种货物组。
    /// </summary>
    ObservableCollection<SpecialCargoGroup> CargoGroups { get; }

    /// <summary>
    /// 装货港选项。
    /// </summary>
    ObservableCollection<string> PortOfLoading { get; }

    /// <summary>
    /// 卸货港选项。
    /// </summary>
    ObservableCollection<string> PortOfDes { get; }

    /// <summary>
    /// 指令编号选项。
    /// </summary>
    ObservableCollection<string> PortRef { get; }

    /// <summary>
    /// 所有能堆叠的货物，用于下拉框选择。
    /// </summary>
    ObservableCollection<string> AllCargoStackable { get; }

    /// <summary>
    /// 所有甲板优选项的货物，用于下拉框选择。
    /// </summary>
    ObservableCollection<string> AllCargoDeckOption { get; }

    /// <summary>
    /// 货物总票数。
    /// </summary>
    int Total { get; }

    /// <summary>
    /// 已装载货物的总票数。
    /// </summary>
    int Loaded { get; }

    /// <summary>
    /// 未装载货物的总票数。
    /// </summary>
    int Unloaded { get; }

    /// <summary>
    /// 货物总面积。
    /// </summary>
    double TotalArea { get; }

    /// <summary>
    /// 货物总体积。
    /// </summary>
    double TotalVolume { get; }

    /// <summary>
    /// 货物总重量。
    /// </summary>
    double TotalWeight { get; }

    /// <summary>
    /// 已装载货物的总面积。
    /// </summary>
    double LoadedArea { get; }

    /// <summary>
    /// 已装载货物的总体积。
    /// </summary>
    double LoadedVolume { get; }

    /// <summary>
    /// 已装载货物的总重量。
    /// </summary>
    double LoadedWeight { get; }

    /// <summary>
    /// 未装载货物的总面积。
    /// </summary>
    double UnloadedArea { get; }

    /// <summary>
    /// 未装载货物的总体积。
    /// </summary>
    double UnloadedVolume { get; }

    /// <summary>
    /// 未装载货物的总重量。
    /// </summary>
    double UnloadedWeight { get; }

    /// <summary>
    /// 货物计数或统计属性变化后触发。
    /// </summary>
    event Action CountersChanged;

    /// <summary>
    /// Replaces the whole cargo list rather than adding to it, so callers pass the complete set
    /// each time.
    /// </summary>
    void ReplaceCargos(IEnumerable<SpecialCargo> cargos);

    /// <summary>
    /// 货物列表或货物组列表发生变化后触发。
    /// </summary>
    event Action MemberListsChanged;

    /// <summary>
    /// 等待货物列表与货物组列表稳定。
    /// </summary>
    Task WaitUntilMemberListsStableAsync(CancellationToken cancellationToken = default);
}
