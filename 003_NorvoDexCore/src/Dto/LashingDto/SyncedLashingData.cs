/*
 * Immutable description of one lashing linked to a scene object by id: its type, row, maximum load
 * capacity, transverse and longitudinal directions, two angles and a distance. All values are set
 * once in the constructor and exposed through getters only.
 */
using Rhino.Geometry;

namespace NorvoDex.Core.Dto.LashingDto;

public sealed class SyncedLashingData
{
    public SyncedLashingData(
        Guid objectId,
        string lashType,
        int rowNumber,
        double maxLoadCapacity,
        LashingTransverseDirection transverseDirection,
        LashingLongitudinalDirection longitudinalDirection,
        double alpha,
        double beta,
        double distance)
    {
        ObjectId = objectId;
        LashType = lashType;
        RowNumber = rowNumber;
        MaxLoadCapacity = maxLoadCapacity;
        TransverseDirection = transverseDirection;
        LongitudinalDirection = longitudinalDirection;
        Alpha = alpha;
        Beta = beta;
        Distance = distance;
    }

    public Guid ObjectId { get; }

    public string LashType { get; }

    public int RowNumber { get; }

    public double MaxLoadCapacity { get; }

    public LashingTransverseDirection TransverseDirection { get; }

    public LashingLongitudinalDirection LongitudinalDirection { get; }

    /// <summary>
    /// Alpha and Beta are stored as given; their unit and reference axes depend on whoever builds
    /// the instance.
    /// </summary>
    public double Alpha { get; }

    public double Beta { get; }

    public double Distance { get; }
}
