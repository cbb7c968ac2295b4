/*
 * Builds CraneInfo snapshots from the crane parts found in the document. Each crane id is joined
 * with its position config from the ship entry whose ShipType matches the document's ship
 * identifier, ignoring case. BuildCraneInfo then reads swing and luffing from the parts' instance
 * transforms and derives reach, sheave point, hook-load centre of gravity and jib centre of
 * gravity from them. LoadCranes and FindCraneById both go through BuildCraneInfo, which throws
 * when the config or any of the lower body, upper body or jib is missing.
 * TryCalculateCraneAngleToHookPoint inverts the reach geometry to give the swing and luffing
 * deltas toward a target point in plan.
 */
using NorvoDex.Core.Config;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Service;
using NorvoDex.Core.Service.Cover;
using NorvoDex.Core.Utils;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using NorvoDex.Rhino.Utils.CraneUtils;
using NorvoDex.Rhino.Utils.SelectionUtils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NorvoDex.Rhino.Service;

public sealed class CraneInfoService : ICraneInfoService
{
    private readonly CraneConfig _craneConfig;
    private readonly IDocumentService _documentService;
    private readonly ICraneValidationService _craneValidationService;

    public CraneInfoService(CraneConfig craneConfig,
        IDocumentService documentService,
        ICraneValidationService craneValidationService)
    {
        _craneConfig = craneConfig;
        _documentService = documentService;
        _craneValidationService = craneValidationService;
    }

    public IReadOnlyList<CraneInfo> LoadCranes(RhinoDoc doc,
        bool checkValidCranes = false)
    {
        // 确保参数有效
        if (doc == null)
        {
            throw new ArgumentNullException(nameof(doc));
        }

        // 获取所有起重机部件
        var cranePartsById = CranePartResolver.LoadPartsById(doc);
        if (cranePartsById.Count == 0)
        {
            Logger.Warn($"Not find any crane for this vessel!", showInRhino: true);
            return Array.Empty<CraneInfo>();
        }

        // Validation filters lazily, and the cranes are then sorted by ascending Id. An exception
        // from BuildCraneInfo for any one crane aborts the whole load rather than skipping that
        // crane.
        var cranes = cranePartsById.AsEnumerable();
        if (checkValidCranes)
        {
            cranes = cranes.Where(item =>
                _craneValidationService.ValidatePosition(doc, item.Key));
        }

        // 构建并返回起重机信息
        return cranes
            .Select(item => BuildCraneInfo(doc, item.Key, item.Value))
            .OrderBy(item => item.Id)
            .ToArray();
    }

    public CraneInfo? FindCraneById(RhinoDoc doc, int craneId)
    {
        // 确保参数有效
        if (doc == null)
        {
            throw new ArgumentNullException(nameof(doc));
        }

        // Non-positive ids count as no crane, without querying the document.
        if (craneId <= 0)
            return null;

        // 获取指定ID的起重机部件
        var cranePartsById = CranePartResolver.LoadPartsById(doc, craneId);
        // A missing entry yields null. A crane whose parts exist but whose config or parts are
        // incomplete still throws from BuildCraneInfo.
        return cranePartsById.TryGetValue(craneId, out var craneParts)
            ? BuildCraneInfo(doc, craneId, craneParts)
            : null;
    }

    private CranePositionConfig? GetCranePositionConfig(RhinoDoc doc, int craneId)
    {
        var shipName = _documentService.GetShipIdentifier(doc);
        // If the config lists the same ship twice, the first match wins. A missing ship or crane
        // id returns null, which BuildCraneInfo turns into an exception.
        var shipConfig = _craneConfig.Ships.FirstOrDefault(s =>
            string.Equals(s.ShipType, shipName, StringComparison.OrdinalIgnoreCase));
        return shipConfig?.Cranes.FirstOrDefault(c => c.Id == craneId);
    }

    private CraneInfo BuildCraneInfo(RhinoDoc doc,
        int craneId,
        IReadOnlyCollection<CranePartInfo> craneParts)
    {
        var positionConfig = GetCranePositionConfig(doc, craneId);
        if (positionConfig is null)
        {
            throw new InvalidDataException("invalid crane config!");
        }

        // 创建起重机信息对象
        var crane = new CraneInfo
        {
            Id = craneId,
            SwingBasePoint = positionConfig.SwingBasePoint.ToPoint3d(),
            MinLuffingDeg = positionConfig.MinLuffingDeg,
            MaxLuffingDeg = positionConfig.MaxLuffingDeg,
            JibLengthMm = positionConfig.JibLengthMm,
            JibWeightTons = positionConfig.JibWeightTons,
            HingeOffsetMm = positionConfig.HingeOffsetMm,
            HookRollRadiusMm = positionConfig.HookRollRadiusMm,
            MaxDistanceInMm = positionConfig.MaxDistanceInMm,
            MinDistanceInMm = positionConfig.MinDistanceInMm,
            LoadChart = new LoadChart(
                [.. positionConfig.LoadChart.Select(point =>
                    point.ToLoadChartPoint())])
        };

        // 分配起重机部件
        foreach (var cranePart in craneParts)
        {
            // Parts of any other component type are ignored. When two parts share a type, the
            // later one overwrites the earlier.
            switch (cranePart.ComponentType)
            {
                case CraneComponentType.LowerBody:
                    crane.LowerBody = cranePart;
                    break;
                case CraneComponentType.UpperBody:
                    crane.UpperBody = cranePart;
                    break;
                case CraneComponentType.Jib:
                    crane.Jib = cranePart;
                    break;
            }
        }

        // 验证必要部件是否存在
        if (crane.Jib is null || crane.UpperBody is null || crane.LowerBody is null)
        {
            throw new InvalidDataException("invalid crane!");
        }

        // 计算动态参数
        crane.CurrentSwingDeg = CalculateSwingDegrees(doc, crane.UpperBody);
        crane.CurrentLuffingDeg = CalculateLuffingDegrees(doc, crane.Jib);
        crane.CurrentDistanceMm = CalculateCurrentReachMm(crane);
        crane.CurrentSheavePoint = CalculateCurrentSheavePoint(doc, crane);
        crane.CurrentHookLoadCog = CalculateCurrentHookLoadCog(crane);
        crane.CurrentJibCog = CalculateCurrentJibCog(doc, crane,
            positionConfig.LocalJibCogMm.ToPoint3d());

        var hookObj = FindCraneHook(doc, craneId);
        crane.HookLoad = ReadHookLoad(hookObj);
        // The crane counts as active only when a hook instance tagged with this crane id is found.
        crane.IsActive = hookObj is not null && !Guid.Empty.Equals(hookObj.Id);
        crane.LiftingCargoId = hookObj.GetGuid("RiggingCargoId");
        return crane;
    }

    /// <summary>
    /// 根据当前起重机姿态换算出让吊钩理论接近目标平面点所需的动作探测角度。
    /// 这不是最终吊钩位置预测，最终吊钩位置仍由正向运动模拟得到。
    /// </summary>
    public bool TryCalculateCraneAngleToHookPoint(
        RhinoDoc doc,
        int craneId,
        double targetX,
        double targetY,
        out double swingDeltaDeg,
        out double luffingDeltaDeg)
    {
        swingDeltaDeg = 0;
        luffingDeltaDeg = 0;
        if (doc == null) throw new ArgumentNullException(nameof(doc));

        var crane = FindCraneById(doc, craneId);
        if (crane?.Jib == null || crane.SwingBasePoint == Point3d.Unset)
            return false;

        // 1. 目标点到起重机回转中心的实际距离必须满足最小和最大工作半径限制。
        var dx = targetX - crane.SwingBasePoint.X;
        var dy = targetY - crane.SwingBasePoint.Y;
        // Reach is measured in plan only, so the target Z is ignored. Example: swing base at (0,0)
        // and target (3000,4000) give a reach of 5000 mm, which must lie between MinDistanceInMm
        // and MaxDistanceInMm.
        var reachMm = Math.Sqrt(dx * dx + dy * dy);
        if (reachMm.LessThan(crane.MinDistanceInMm) ||
            reachMm.GreaterThan(crane.MaxDistanceInMm))
            return false;

        // 2. 纯几何反解必须仍在吊臂俯仰角范围内。
        var luffingDeg = CraneReachCalculator.LuffingForRange(
            crane.HingeOffsetMm,
            crane.JibLengthMm,
            reachMm,
            crane.HookRollRadiusMm);
        if (luffingDeg.LessThan(crane.MinLuffingDeg) ||
            luffingDeg.GreaterThan(crane.MaxLuffingDeg))
            return false;

        // 3. 垂直吊钩时目标点就是滑轮中心；回转角为目标方向和当前回转角的最短差值。
        var targetAngleDeg = MathUtils.RadiansToAngle(Math.Atan2(dy, dx));
        swingDeltaDeg = MathUtils.NormalizeAngleDegrees(targetAngleDeg - crane.CurrentSwingDeg);
        // Luffing is an elevation angle on both sides, so a plain difference is enough here.
        luffingDeltaDeg = luffingDeg - crane.CurrentLuffingDeg;
        return true;
    }

    private static double CalculateCurrentReachMm(CraneInfo crane)
    {
        return CraneReachCalculator.RangeAt(
            crane.HingeOffsetMm,
            crane.JibLengthMm,
            crane.CurrentLuffingDeg,
            crane.HookRollRadiusMm);
    }

    private static Point3d CalculateCurrentSheavePoint(RhinoDoc doc,
        CraneInfo crane)
    {
        if (crane.Jib == null) return Point3d.Unset;
        var sheavePoint = CraneUtils.GetHookRollCenterPoint(
            doc, crane.Jib.ObjectId, crane.JibLengthMm);
        if (!sheavePoint.IsValid) return Point3d.Unset;

        var angle = MathUtils.AngleToRadians(crane.CurrentSwingDeg);
        // The sheave centre is pushed out horizontally by HookRollRadiusMm along the current swing
        // direction. Example: swing 90° and radius 500 leave X about unchanged and add 500 to Y.
        sheavePoint.X += crane.HookRollRadiusMm * Math.Cos(angle);
        sheavePoint.Y += crane.HookRollRadiusMm * Math.Sin(angle);
        return sheavePoint;
    }

    /// <summary>
    /// 计算起重机上部结构的回转角度（基于实例变换矩阵）
    /// </summary>
    private static double CalculateSwingDegrees(RhinoDoc doc,
        CranePartInfo upperBody)
    {
        // 获取上部结构实例变换矩阵
        if (doc.Objects.FindId(upperBody.ObjectId) is not InstanceObject inst)
            return 0;

        var xf = inst.InstanceXform;
        // This is the plan length of the instance's rotated X axis. It is zero when that axis
        // points straight up or down, which leaves the heading undefined, so the method falls back
        // to 0.
        var length = Math.Sqrt(xf.M00 * xf.M00 + xf.M10 * xf.M10);
        if (MathUtils.IsZero(length))
            return 0;

        // Atan2(M10, M00) is the plan heading of the instance's X axis. Example: M00 = 0 and M10 =
        // 1 give 90°.
        return MathUtils.NormalizeAngleDegrees(Math.Atan2(xf.M10, xf.M00) * 180 / Math.PI);
    }

    /// <summary>
    /// 计算起重机吊臂的当前俯仰角度（基于X轴变换）
    /// </summary>
    private static double CalculateLuffingDegrees(RhinoDoc doc,
        CranePartInfo cranePart)
    {
        // 获取吊臂实例变换矩阵
        if (doc.Objects.FindId(cranePart.ObjectId) is not InstanceObject inst)
            return 0;

        var xf = inst.InstanceXform;
        var xAxis = new Vector3d(xf.M00, xf.M10, xf.M20);
        // Unitize fails on a zero-length axis, which gives 0 instead of dividing by zero.
        if (!xAxis.Unitize())
            return 0;

        var horizontalLength = Math.Sqrt(xAxis.X * xAxis.X + xAxis.Y * xAxis.Y);
        // This is the elevation of the jib's X axis above the horizontal plane, within -90° to
        // 90°. Example: the unit axis (0.6, 0, 0.8) gives atan2(0.8, 0.6) ≈ 53.13°.
        return Math.Atan2(xAxis.Z, horizontalLength) * 180 / Math.PI;
    }

    /// <summary>
    /// 查找当前起重机关联的唯一吊钩实例。
    /// </summary>
    private static RhinoObject? FindCraneHook(RhinoDoc doc, int craneId)
    {
        // The hook is matched by all three user strings. If several instances match, the first one
        // returned is used.
        return BlockSelectionUtils.FindByUserStrings(
            doc,
            new Dictionary<string, string>
            {
                ["EllarixRiggingSource"] = "CraneRigging",
                ["RiggingCraneId"] = craneId.ToString(),
                ["RiggingPartType"] = "CraneHook"
            },
            objectType: ObjectType.InstanceReference).FirstOrDefault();
    }

    private static double ReadHookLoad(RhinoObject? hookObj)
    {
        var raw = hookObj.GetDouble("HookLoadKn");

        // Example: a stored 250 gives 25. Zero or negative readings give 0.
        return raw > 0 ? raw / 10.0 : 0;
    }

    /// <summary>
    /// 由本地质心经实例变换得到起重机吊臂的当前世界质心。
    /// </summary>
    private static Point3d CalculateCurrentJibCog(RhinoDoc doc,
        CraneInfo crane,
        Point3d localJibCog)
    {
        if (crane.Jib == null || doc.Objects.FindId(crane.Jib.ObjectId) is not InstanceObject jibInst)
            return Point3d.Unset;

        // 质心是一个点，这里按几何点变换，得到随滑轮位置/俯仰变化后的当前质心。
        localJibCog.Transform(jibInst.InstanceXform);
        return localJibCog;
    }

    private static Point3d CalculateCurrentHookLoadCog(CraneInfo crane)
    {
        if (!crane.CurrentSheavePoint.IsValid)
            return Point3d.Unset;

        // The hook-load centre of gravity sits HookRollRadiusMm above the sheave point along world
        // Z. Example: a sheave at z = 20000 with a radius of 500 gives z = 20500.
        return crane.CurrentSheavePoint + new Vector3d(
            0,
            0,
            crane.HookRollRadiusMm);
    }
}
