using System.Text.Json.Serialization;

namespace NorvoDex.Core.Dto.Hydrostatic;

/// <summary>
/// Per-tank sounding table with parallel arrays for mass, centres and free-surface moment.
/// </summary>
public class TankTable
{
    /// <summary>
    /// Represents the name of the tank for documentation or reporting purposes. 
    /// This name is used to uniquely identify the tank within the structure.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("tankName")] 
    public string TankName {get; set;}

    /// <summary>
    /// Represents the numeric identifier of the tank. This identifier is used 
    /// to uniquely distinguish each tank within the model structure.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("tankId")] 
    public int TankId { get; set; }
    
    /// <summary>
    /// Represents the current mass of fluid, in metric tons, within the tank at the time data is collected.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("currentMass")] 
    public double CurrentMass { get; set; } // Mass currently in the tank

    /// <summary>
    /// Represents the density of the fluid contained in the tank. It is measured 
    /// in metric tons per cubic meter (ton/m³) and used to determine fluid behavior 
    /// and distribution within the tank.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("density")] 
    public double Density { get; set; } = 1.025;
    
    [JsonRequired]
    [JsonPropertyName("fluid")]
    public string Fluid {get; set;}

    [JsonRequired]
    [JsonPropertyName("lcg")] 
    public double[] Lcg { get; set; } // Longitudinal Center of Gravity along tank length

    [JsonRequired]
    [JsonPropertyName("tcg")] 
    public double[] Tcg { get; set; } // Transverse Center of Gravity along tank width

    [JsonRequired]
    [JsonPropertyName("vcg")] 
    public double[] Vcg { get; set; } // Vertical Center of Gravity along tank height

    [JsonRequired]
    [JsonPropertyName("mass")] 
    public double[] Mass { get; set; } // Mass at each point along tank dimensions

    [JsonRequired]
    [JsonPropertyName("fsm")] 
    public double[] Fsm { get; set; } // Free Surface Moment at each point along tank dimensions
}
