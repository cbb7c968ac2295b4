/*
 * JSON model of cross curves: trim and angle axes, optional displacement or draft axes, and a
 * three-level KN array; a missing required field makes deserialization fail.
 */
using System.Text.Json.Serialization;

namespace NorvoDex.Core.Dto.Hydrostatic;

public class CrossCurvesDTO
{
    [JsonRequired]
    [JsonPropertyName("trim")]
    public double[] Trim { get; set; }

    [JsonPropertyName("displacement")]
    public double[]? Displacement { get; set; }

    [JsonPropertyName("draft")]
    public double[]? Draft { get; set; } = null;

    [JsonRequired]
    [JsonPropertyName("angle")]
    public double[] Angle { get; set; }
    
    [JsonRequired]
    [JsonPropertyName("kn")]
    public double[][][] Kn { get; set; } // Three-dimensional array
}
