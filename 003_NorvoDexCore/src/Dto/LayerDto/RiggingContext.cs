/*
 * An immutable pair of rigging and sling force layer values, created by RiggingContextBuilder
 * through chained With calls.
 */
namespace NorvoDex.Core.Dto.LayerDto;

public sealed class RiggingContext
{
    public RiggingContext(int riggingLayer, int slingForceLayer)
    {
        RiggingLayer = riggingLayer;
        SlingForceLayer = slingForceLayer;
    }

    public int RiggingLayer { get; }
    public int SlingForceLayer { get; }
}

public sealed class RiggingContextBuilder
{
    private int? _riggingLayer;
    private int? _slingForceLayer;

    public RiggingContextBuilder WithRiggingLayer(int value)
    {
        _riggingLayer = value;
        return this;
    }

    public RiggingContextBuilder WithSlingForceLayer(int value)
    {
        _slingForceLayer = value;
        return this;
    }

    /// <summary>
    /// Any value not set on the builder becomes -1. For example, calling only WithRiggingLayer(3)
    /// gives RiggingLayer 3 and SlingForceLayer -1.
    /// </summary>
    public RiggingContext Build()
    {
        return new RiggingContext(_riggingLayer ?? -1, _slingForceLayer ?? -1);
    }
}
