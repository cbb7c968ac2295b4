/*
 * Abstract base for cargo masses, holding identity, type, descriptive text, weight, box
 * dimensions, and local and world centres of gravity, each raising PropertyChanged through
 * ModelBase. Area, Volume and CogWorldMeters are computed on read. The OnPropertyChanged override
 * raises notifications for them when the values they depend on change, so bound views refresh even
 * though those properties have no setters.
 */
using System.ComponentModel;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Utils;
using Rhino.Geometry;

namespace NorvoDex.Core.Models;

public abstract class Mass : ModelBase
{
    private Guid _id;
    private CargoType _cargoType;
    private string? _items;
    private string? _description;
    private string? _blockName;
    private double _weight;
    private double _length;
    private double _width;
    private double _height;
    private Point3d _localCog;
    private bool _loaded;
    private Point3d _worldCog;

    public Guid Id
    {
        get => _id;
        set => SetProperty(ref _id, value);
    }

    public CargoType CargoType
    {
        get => _cargoType;
        set => SetProperty(ref _cargoType, value);
    }

    public string? Items
    {
        get => _items;
        set => SetProperty(ref _items, value);
    }

    public string? Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    public string? BlockName
    {
        get => _blockName;
        set => SetProperty(ref _blockName, value);
    }

    public double Weight // T
    {
        get => _weight;
        set => SetProperty(ref _weight, value);
    }

    public double Length // mm
    {
        get => _length;
        set => SetProperty(ref _length, value);
    }

    public double Width // mm
    {
        get => _width;
        set => SetProperty(ref _width, value);
    }

    public double Height // mm
    {
        get => _height;
        set => SetProperty(ref _height, value);
    }

    public Point3d LocalCog
    {
        get => _localCog;
        set => SetProperty(ref _localCog, value);
    }

    public bool Loaded
    {
        get => _loaded;
        set => SetProperty(ref _loaded, value);
    }

    public Point3d WorldCog
    {
        get => _worldCog;
        set => SetProperty(ref _worldCog, value);
    }

    /// <summary>
    /// Point3d.Unset passes through unchanged; otherwise each coordinate is converted by
    /// MathUtils.MillimetersToMeters. A new Mass has WorldCog at the origin (the struct default),
    /// not Unset, so this reports the origin until WorldCog is set.
    /// </summary>
    public Point3d CogWorldMeters => WorldCog == Point3d.Unset
        ? Point3d.Unset
        : new Point3d(
            MathUtils.MillimetersToMeters(WorldCog.X),
            MathUtils.MillimetersToMeters(WorldCog.Y),
            MathUtils.MillimetersToMeters(WorldCog.Z));


    /// <summary>
    /// The result is in the square of the length unit, so 2000 × 1000 gives 2,000,000.
    /// </summary>
    public double Area => Length * Width;
    public double Volume => Length * Width * Height;


    protected override void OnPropertyChanged(string? propertyName = null)
    {
        base.OnPropertyChanged(propertyName);

        // The extra Area, Volume and CogWorldMeters notifications go to base.OnPropertyChanged
        // rather than this override, so they do not re-enter this method.
        if (propertyName is nameof(Length) or nameof(Width) or nameof(Height))
        {
            RecalculateAreaAndVolume();
            return;
        }

        if (propertyName is nameof(WorldCog))
        {
            base.OnPropertyChanged(nameof(CogWorldMeters));
        }
    }

    private void RecalculateAreaAndVolume()
    {
        base.OnPropertyChanged(nameof(Area));
        base.OnPropertyChanged(nameof(Volume));
    }
}
