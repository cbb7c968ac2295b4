/*
 * Value types describing swing and luffing angle changes: CraneAngleDelta holds one crane's pair,
 * and CraneMotionSolution pairs a primary delta with an optional partner delta. Partner is null
 * for a single-crane move and is set only by ForTandem.
 */
namespace NorvoDex.Core.Dto.CraneDto;

public readonly struct CraneAngleDelta
{
    public static readonly CraneAngleDelta Zero = new(0.0, 0.0);

    public CraneAngleDelta(double swingDelta, double luffingDelta)
    {
        SwingDelta = swingDelta;
        LuffingDelta = luffingDelta;
    }

    public double SwingDelta { get; }
    public double LuffingDelta { get; }
}

public readonly struct CraneMotionSolution
{
    private CraneMotionSolution(CraneAngleDelta primary, CraneAngleDelta? partner)
    {
        Primary = primary;
        Partner = partner;
    }

    public CraneAngleDelta Primary { get; }
    public CraneAngleDelta? Partner { get; }

    public static CraneMotionSolution ForSingle(CraneAngleDelta primary) => new(primary, null);

    public static CraneMotionSolution ForTandem(CraneAngleDelta primary, CraneAngleDelta partner) => new(primary, partner);
}
