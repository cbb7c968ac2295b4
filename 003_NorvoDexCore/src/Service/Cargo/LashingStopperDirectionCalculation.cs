/*
 * Immutable result value for a lashing stopper, holding a transverse direction, a longitudinal
 * direction and a Beta value. All three are set once in the constructor and exposed only through
 * getters.
 */
using NorvoDex.Core.Dto.LashingDto;
using NorvoDex.Core.Utils;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.Cargo;

public readonly struct LashingStopperDirectionCalculation
{
    public LashingStopperDirectionCalculation(
        LashingTransverseDirection transverseDirection,
        LashingLongitudinalDirection longitudinalDirection,
        double beta)
    {
        TransverseDirection = transverseDirection;
        LongitudinalDirection = longitudinalDirection;
        Beta = beta;
    }

    public LashingTransverseDirection TransverseDirection { get; }

    public LashingLongitudinalDirection LongitudinalDirection { get; }

    public double Beta { get; }
}
