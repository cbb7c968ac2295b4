/*
 * Generic fluent builder for Mass subclasses. TBuilder is the concrete builder type, so every With
 * method returns it and subclass-specific methods can be chained after the shared ones.
 */
using NorvoDex.Core.Constants;
using Rhino.Geometry;

namespace NorvoDex.Core.Models;

public abstract class MassBuilder<TBuilder, T>
    where TBuilder : MassBuilder<TBuilder, T>
    where T : Mass, new()
{
    /// <summary>
    /// Each builder creates one instance when it is constructed, and every With call writes to it
    /// directly.
    /// </summary>
    protected readonly T _mass = new();

    /// <summary>
    /// The cast throws InvalidCastException if a subclass names a TBuilder other than itself.
    /// </summary>
    protected TBuilder This => (TBuilder)this;

    public TBuilder WithId(Guid id)
    {
        _mass.Id = id;
        return This;
    }

    public TBuilder WithType(CargoType type)
    {
        _mass.CargoType = type;
        return This;
    }

    public TBuilder WithItems(string items)
    {
        _mass.Items = items;
        return This;
    }

    public TBuilder WithDescription(string description)
    {
        _mass.Description = description;
        return This;
    }

    public TBuilder WithBlockName(string blockName)
    {
        _mass.BlockName = blockName;
        return This;
    }

    public TBuilder WithWeight(double weight)
    {
        _mass.Weight = weight;
        return This;
    }

    public TBuilder WithDimensions(double l, double w, double h)
    {
        _mass.Length = l;
        _mass.Width = w;
        _mass.Height = h;
        return This;
    }

    public TBuilder WithLocalCog(Point3d localCog)
    {
        _mass.LocalCog = localCog;
        return This;
    }

    public TBuilder WithWorldCog(Point3d worldCog)
    {
        _mass.WorldCog = worldCog;
        return This;
    }

    public TBuilder WithLoaded(bool loaded)
    {
        _mass.Loaded = loaded;
        return This;
    }


    /// <summary>
    /// Build returns the same object each time, so With calls made after Build alter a mass that
    /// has already been handed out.
    /// </summary>
    public virtual T Build()
    {
        return _mass;
    }
}
