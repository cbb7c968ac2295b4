/*
 * JSON model of a tank set: TankTables holds per-tank sampled curves, while fixTankValues lists
 * tanks given as single fixed values for mass, fill, centres and free surface moment. Both lists
 * are JsonRequired, so a file must contain each key, though an empty array satisfies it.
 */
using System.Text.Json.Serialization;

namespace NorvoDex.Core.Dto.Hydrostatic;

public class TankTableListDTO
{
    [JsonRequired]
    [JsonPropertyName("tankTables")]
    public List<TankTable> TankTables { get; set; }

    [JsonRequired]
    [JsonPropertyName("fixTankValues")]
    public List<TankValues> TanksWithFixValue { get; set; }
}

public class TankValues
{
    [JsonRequired]
    [JsonPropertyName("tankId")]
    public int TankId { get; set; }
    
    [JsonRequired]
    [JsonPropertyName("tankName")]
    public string TankName { get; set; }
    
    [JsonRequired]
    [JsonPropertyName("density")]
    public double Density { get; set; }
    
    [JsonRequired]
    [JsonPropertyName("fluid")]
    public string Fluid { get; set; }
    
    /// <summary>
    /// The C# property is Mass but the JSON key is currentMass, the same key TankTable uses.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("currentMass")]
    public double Mass { get; set; }
    
    [JsonRequired]
    [JsonPropertyName("fill")]
    public double Fill { get; set; }
    
    [JsonRequired]
    [JsonPropertyName("lcg")]
    public double Lcg { get; set; }
    
    [JsonRequired]
    [JsonPropertyName("vcg")]
    public double Vcg { get; set; }
    
    [JsonRequired]
    [JsonPropertyName("tcg")]
    public double Tcg { get; set; }

    [JsonRequired]
    [JsonPropertyName("fsm")]
    public double Fsm { get; set; }
}
