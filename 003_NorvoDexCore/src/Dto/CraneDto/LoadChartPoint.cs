/*
 * One load chart entry: a working radius in millimetres and the load allowed there.
 */
namespace NorvoDex.Core.Dto.CraneDto;

public readonly struct LoadChartPoint
{
    public LoadChartPoint(double radiusMm, double loadTons)
    {
        RadiusMm = radiusMm;
        LoadTons = loadTons;
    }

    public double RadiusMm { get; }
    public double LoadTons { get; }
}
