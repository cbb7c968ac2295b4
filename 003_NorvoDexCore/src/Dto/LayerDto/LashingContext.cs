/*
 * An immutable trio of integer layer values for cargo, lashing system and lash line. It is built
 * through LashingContextBuilder, which turns any unset value into -1.
 */
namespace NorvoDex.Core.Dto.LayerDto;

public sealed class LashingContext
{
    public LashingContext(int cargoLayer, int lashingSystem, int lashLine)
    {
        CargoLayer = cargoLayer;
        LashingSystem = lashingSystem;
        LashLine = lashLine;
    }
    public int CargoLayer { get; }
    public int LashingSystem { get; }
    public int LashLine { get; }
}

public sealed class LashingContextBuilder
{
    private int? _cargoLayer;
    private int? _lashingSystem;
    private int? _lashLine;

    public LashingContextBuilder WithCargoLayer(int value)
    {
        _cargoLayer = value;
        return this;
    }
    public LashingContextBuilder WithLashingSystem(int value)
    {
        _lashingSystem = value;
        return this;
    }
    /// <summary>
    /// Sets the single LashLine value; a second call overwrites the earlier one.
    /// </summary>
    public LashingContextBuilder WithLashLines(int value)
    {
        _lashLine = value;
        return this;
    }

    /// <summary>
    /// Example: new LashingContextBuilder().WithLashingSystem(7).Build() gives CargoLayer -1,
    /// LashingSystem 7 and LashLine -1.
    /// </summary>
    public LashingContext Build()
    {
        return new LashingContext(
            _cargoLayer   ?? -1,
            _lashingSystem  ?? -1,
            _lashLine       ?? -1);
    }
}
