/*
 * Cargo mass that adds a cover type and a capacity to the shared Mass fields, and each setter
 * raises change notification.
 */
using NorvoDex.Core.Constants;

namespace NorvoDex.Core.Models;

public sealed class Cover : Mass
{
    private CoverType _coverType;
    private double _capacity;

    public CoverType CoverType
    {
        get => _coverType;
        set => SetProperty(ref _coverType, value);
    }

    public double Capacity
    {
        get => _capacity;
        set => SetProperty(ref _capacity, value);
    }
}
