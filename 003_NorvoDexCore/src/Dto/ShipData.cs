/*
 * Holds fixed ship parameters in a readonly struct whose values are set once by the constructor,
 * and a mutable sort setting that pairs a property name with a direction.
 */
using System.ComponentModel;

namespace NorvoDex.Core.Dto;

/// <summary>
/// Immutable snapshot of ship parameters.
/// </summary>
public readonly struct ShipData
{
    public string Name { get; }

    /// <summary>Length between perpendiculars.</summary>
    public double Lpp { get; }

    /// <summary>Beam.</summary>
    public double Beam { get; }

    /// <summary>Ship speed.</summary>
    public double Speed { get; }

    /// <summary>GM height.</summary>
    public double Gm { get; }

    public ShipData(string name, double lpp, double beam, double speed, double gm)
    {
        // A null name is stored as empty, so Name is never null.
        Name  = name ?? string.Empty;
        Lpp   = lpp;
        Beam  = beam;
        Speed = speed;
        Gm    = gm;
    }
}

public class SortState
{
    public string PropertyName { get; set; }
    public ListSortDirection Direction { get; set; }
}
