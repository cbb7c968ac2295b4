/*
 * Accumulates cargo totals for one port: a count, total weight, volume and area, and the heaviest
 * single weight. Zero or negative amounts are rejected with InvalidDataException.
 */
using System.IO;

namespace NorvoDex.Core.Models.Journey;

public class PortSummary(string portName)
{
    public Port Port { get; } = new(portName);
    public int CargoNum { get; private set; }

    public double TotalWeight { get; private set; }
    public double TotalVolume { get; private set; }

    public double TotalArea { get; private set; }
    public double MostHeavyWeight { get; private set; }

    // 记录货物数量
    public void AddCargoNum()
    {
        // CargoNum changes only here, because the Add* methods do not increment it.
        CargoNum++;
    }

    // 记录重量
    public void AddWeight(double w)
    {
        if (w <= 0)
            throw new InvalidDataException("weigh must be positive");

        // MostHeavyWeight starts at 0, so the first accepted weight becomes the maximum. Weights
        // 3, 7 and 5 give a TotalWeight of 15 and a MostHeavyWeight of 7.
        TotalWeight += w;
        // 记录最重单件货物
        if (w > MostHeavyWeight)
            MostHeavyWeight = w;
    }

    // 记录体积
    public void AddVolume(double v)
    {
        if (v <= 0)
            throw new InvalidDataException("cbm must be positive");

        TotalVolume += v;
    }

    // 记录面积
    public void AddArea(double v)
    {
        if (v <= 0)
            throw new InvalidDataException("square meter must be positive");

        TotalArea += v;
    }
}
