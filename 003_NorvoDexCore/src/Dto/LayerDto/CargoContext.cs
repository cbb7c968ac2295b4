/*
 * Holds twelve integer layer values for cargo drawing, each in a read-only property.
 * CargoContextBuilder collects them one at a time through chained With methods, and Build creates
 * the immutable CargoContext. Any layer never set on the builder comes out as -1, and setting the
 * same layer twice keeps the last value. A context that has already been built is not changed by
 * later With calls, because its ints are copied at construction.
 */
namespace NorvoDex.Core.Dto.LayerDto;

public sealed class CargoContext
{
    /// <summary>
    /// The argument order must match the property order. All twelve parameters are ints, so
    /// swapping two arguments still compiles and silently mixes up layers.
    /// </summary>
    public CargoContext(int cargoLayer, int boxLayer, int hatchLayer, int cogLayer, int topViewLayer, int sideViewLayer, int aftViewLayer, int polLayer, int podLayer, int refLayer, int detailTextLayer, int modelTextLayer)
    {
        CargoLayer = cargoLayer;
        BoxLayer = boxLayer;
        HatchLayer = hatchLayer;
        CogLayer = cogLayer;
        TopViewLayer = topViewLayer;
        SideViewLayer = sideViewLayer;
        AftViewLayer = aftViewLayer;
        PolLayer = polLayer;
        PodLayer = podLayer;
        RefLayer = refLayer;
        DetailTextLayer = detailTextLayer;
        ModelTextLayer = modelTextLayer;
    }

    public int CargoLayer { get; }
    public int BoxLayer { get; }
    public int HatchLayer { get; }
    public int CogLayer { get; }
    public int TopViewLayer { get; }
    public int SideViewLayer { get; }
    public int AftViewLayer { get; }
    public int PolLayer { get; }
    public int PodLayer { get; }
    public int RefLayer { get; }
    public int DetailTextLayer { get; }
    public int ModelTextLayer { get; }
}

/// <summary>
/// Nullable fields record which layers were never set, and Build replaces those with -1.
/// </summary>
public sealed class CargoContextBuilder
{
    private int? _cargoLayer;
    private int? _boxLayer;
    private int? _hatchLayer;
    private int? _cogLayer;
    private int? _topViewLayer;
    private int? _sideViewLayer;
    private int? _aftViewLayer;
    private int? _polLayer;
    private int? _podLayer;
    private int? _refLayer;
    private int? _detailTextLayer;
    private int? _modelTextLayer;

    /// <summary>
    /// Each With method returns the same builder so calls can chain, e.g. new
    /// CargoContextBuilder().WithCargoLayer(1).WithBoxLayer(2).Build().
    /// </summary>
    public CargoContextBuilder WithCargoLayer(int value)
    {
        _cargoLayer = value;
        return this;
    }

    public CargoContextBuilder WithBoxLayer(int value)
    {
        _boxLayer = value;
        return this;
    }

    public CargoContextBuilder WithHatchLayer(int value)
    {
        _hatchLayer = value;
        return this;
    }

    public CargoContextBuilder WithCogLayer(int value)
    {
        _cogLayer = value;
        return this;
    }

    public CargoContextBuilder WithTopViewLayer(int value)
    {
        _topViewLayer = value;
        return this;
    }

    public CargoContextBuilder WithSideViewLayer(int value)
    {
        _sideViewLayer = value;
        return this;
    }

    public CargoContextBuilder WithAftViewLayer(int value)
    {
        _aftViewLayer = value;
        return this;
    }

    public CargoContextBuilder WithPolLayer(int value)
    {
        _polLayer = value;
        return this;
    }

    public CargoContextBuilder WithPodLayer(int value)
    {
        _podLayer = value;
        return this;
    }

    public CargoContextBuilder WithRefLayer(int value)
    {
        _refLayer = value;
        return this;
    }

    public CargoContextBuilder WithDetailTextLayer(int value)
    {
        _detailTextLayer = value;
        return this;
    }

    public CargoContextBuilder WithModelTextLayer(int value)
    {
        _modelTextLayer = value;
        return this;
    }

    /// <summary>
    /// Builds a new context from the current fields on each call. Example: after only
    /// WithCargoLayer(5) and WithHatchLayer(2), Build gives CargoLayer 5, HatchLayer 2 and -1 for
    /// the other ten.
    /// </summary>
    public CargoContext Build()
    {
        return new CargoContext(
            _cargoLayer ?? -1,
            _boxLayer ?? -1,
            _hatchLayer ?? -1,
            _cogLayer ?? -1,
            _topViewLayer ?? -1,
            _sideViewLayer ?? -1,
            _aftViewLayer ?? -1,
            _polLayer ?? -1,
            _podLayer ?? -1,
            _refLayer ?? -1,
            _detailTextLayer ?? -1,
            _modelTextLayer ?? -1);
    }
}
