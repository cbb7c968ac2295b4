/*
 * Models lifting points as change-notifying coordinates with an index, and groups them into a set
 * identified by a shackle key string.
 */
using NorvoDex.Core.Models;
using System;
using System.Collections.ObjectModel;

namespace NorvoDex.Core.Models.Cargo;

public sealed class LiftingPoint : ModelBase
{
    private int _index;
    private double _x;
    private double _y;
    private double _z;


    public int Index
    {
        get => _index;
        set => SetProperty(ref _index, value);
    }

    public double X
    {
        get => _x;
        set => SetProperty(ref _x, value);
    }

    public double Y
    {
        get => _y;
        set => SetProperty(ref _y, value);
    }

    public double Z
    {
        get => _z;
        set => SetProperty(ref _z, value);
    }

    /// <summary>
    /// Clone copies all four values into a new point through its setters, so the copy can be edited
    /// without affecting the source.
    /// </summary>
    public LiftingPoint Clone() => new()
    {
        Index = Index,
        X = X,
        Y = Y,
        Z = Z,
    };
}

public sealed class LiftingPointSet : ModelBase
{
    public string ShackleKey { get; set; } = string.Empty;

    public ObservableCollection<LiftingPoint> Points { get; } = [];
}
