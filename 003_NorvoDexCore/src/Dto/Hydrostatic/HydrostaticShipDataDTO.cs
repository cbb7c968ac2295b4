/*
 * JSON model of one ship's hydrostatic input: damage-stability limits per draft, hull dimensions,
 * lightship mass and centre of gravity, hydrostatic tables over trim and draft, and wind area per
 * draft. Every property is marked JsonRequired, so System.Text.Json rejects a document that leaves
 * any of them out, while the JsonPropertyName values fix the exact keys. The arrays are not
 * checked against each other here, so matching lengths must be ensured by whoever builds or reads
 * the data.
 */
using System.Text.Json.Serialization;

namespace NorvoDex.Core.Dto.Hydrostatic;

public class HydrostaticShipDataDTO
{
    /// <summary>
    /// IMO is read as a double, so the JSON value must be a number, not a quoted string.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("IMO")]
    public double IMO { get; set; }

    [JsonRequired]
    [JsonPropertyName("damageStabilityDrafts")]
    public double[] DamageStabilityDrafts { get; set; }

    [JsonRequired]
    [JsonPropertyName("damageStabilityMinGMs")]
    public double[] DamageStabilityMinGMs { get; set; }

    [JsonRequired]
    [JsonPropertyName("damageStabilityTrimMin")]
    public double[] DamageStabilityTrimMin { get; set; }

    [JsonRequired]
    [JsonPropertyName("damageStabilityTrimMax")]
    public double[] DamageStabilityTrimMax { get; set; }
    
    // ==========================================
    // HULL FORM (dimensions of the ship)
    // ==========================================
    [JsonRequired]
    [JsonPropertyName("lpp")]
    public double Lpp { get; set; }

    [JsonRequired]
    [JsonPropertyName("beam")]
    public double Beam { get; set; }

    /// <summary>
    /// The JSON key comes from the attribute, so the C# property name can change without affecting
    /// the file format.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("draftLpp2Max")]
    public double draftLpp2Max { get; set; }

    [JsonRequired]
    [JsonPropertyName("draftAftMin")] 
    public double DraftAftMin { get; set; }

    [JsonRequired]
    [JsonPropertyName("bilgeKeelArea")] 
    public double BilgeKeelArea { get; set; }

    // ==========================================
    // LIGHTSHIP DATA ($L_0$)
    // ==========================================

    [JsonRequired]
    [JsonPropertyName("lightship_mass")] 
    public double LightshipMass { get; set; }

    /// <summary>
    /// The lightship keys use snake_case, unlike the camelCase keys of the other fields, so input
    /// files must spell them exactly this way.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("lightship_cog_x")] 
    public double LightshipCogX { get; set; }

    [JsonRequired]
    [JsonPropertyName("lightship_cog_y")] 
    public double LightshipCogY { get; set; }

    [JsonRequired]
    [JsonPropertyName("lightship_cog_z")] 
    public double LightshipCogZ { get; set; }
    
    // ==========================================
    // HYDROSTATIC TABLES (Load Vector Dependencies)
    // ==========================================
    
    [JsonRequired]
    [JsonPropertyName("trimList")]
    public double[] TrimList { get; set; } // Multiple trim values (degree)
    
    [JsonRequired]
    [JsonPropertyName("draftList")]
    public double[] DraftList { get; set; } // Multiple draft values (m)
    
    /// <summary>
    /// Row and column order relative to TrimList and DraftList is not fixed by this type, and
    /// jagged rows may differ in length.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("displacementTable")]
    public double[][] DisplacementTable { get; set; }
    
    [JsonRequired]
    [JsonPropertyName("mctTable")]
    public double[][] MctTable { get; set; } // Moment to Change Trim 1cm 

    [JsonRequired]
    [JsonPropertyName("lcbTable")]
    public double[][] LcbTable { get; set; } // Longitudinal center of buoyancy 
    
    [JsonRequired]
    [JsonPropertyName("lcfTable")]
    public double[][] LcfTable { get; set; } // Longitudinal center of floatation 
     
    [JsonRequired]
    [JsonPropertyName("kmtTable")]
    public double[][] KmtTable { get; set; } // Transverse metacenter height 
    
    [JsonRequired]
    [JsonPropertyName("windAreaDrafts")]
    public double[] WindAreaDrafts { get; set; } 
    
    /// <summary>
    /// Vertical centroid of transverse wind area (m, solver Z); same basis as windAreaDrafts.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("windAreaZ")]
    public double[] WindAreaZ { get; set; } 
    
    /// <summary>
    /// Transverse wind projected area (m²); same basis as windAreaDrafts.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("windAreas")]
    public double[] WindAreas { get; set; }
}
