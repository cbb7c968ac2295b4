/*
 * Holds a port's name and country plus an optional display colour, stored as a WPF brush with
 * matching hex text. SetColor and SetNoColor keep HasColor, Color and ColorText consistent with
 * each other.
 */
using System.Windows.Media;

namespace NorvoDex.Core.Models.Journey;

public class Port(string name) : ModelBase
{
    private string _name = name;
    private Brush _color;
    private bool _hasColor;

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }
    /// <summary>
    /// This is a plain auto-property, so changing Country raises no PropertyChanged, unlike the
    /// other members.
    /// </summary>
    public string Country { get; set; } = "";



    // ---- Color (WPF Brush) ----
    public Brush Color
    {
        get => _color;
        set => SetProperty(ref _color, value);
    }

    public bool HasColor
    {
        get => _hasColor;
        set => SetProperty(ref _hasColor, value);
    }

    // ---- HTML Color Text ----
    private string _colorText = "";

    public string ColorText
    {
        get => _colorText;
        set => SetProperty(ref _colorText, value);
    }

    public void SetNoColor()
    {
        HasColor = false;
        Color = null!;
        ColorText = "";
    }

    public void SetColor(Color c)
    {
        HasColor = true;
        Color = new SolidColorBrush(c);
        // Alpha is dropped: R=255, G=128, B=0 gives "#FF8000".
        ColorText = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    }
}
