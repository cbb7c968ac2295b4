/*
 * One spreader lifting point: index, X position in millimetres and whether it sits on top.
 */
namespace NorvoDex.Core.Dto.CraneDto;

public sealed class SpreaderLiftingPoint
{
    public SpreaderLiftingPoint(int index, double xMm, bool isTop)
    {
        Index = index;
        XMm = xMm;
        IsTop = isTop;
    }

    public int Index { get; }
    public double XMm { get;  }
    public bool IsTop { get; }
}
