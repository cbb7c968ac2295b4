// Stand-in for the Loco3 server: the JSON shapes the plug-in sends and reads (StabilityRequestDto, CoverDto, CargoDto,
// TankStateDto as System.Text.Json writes them). Every member the plug-in writes must be present; unknown keys are ignored.
using Newtonsoft.Json;

namespace LocoServer;

internal sealed class StowagePlan
{
    [JsonProperty(Required = Required.AllowNull)] public string? ShipImo { get; set; }
    [JsonProperty(Required = Required.Always)] public List<Cover> Covers { get; set; } = new();
    [JsonProperty(Required = Required.Always)] public List<Cargo> Cargos { get; set; } = new();
    [JsonProperty(Required = Required.Always)] public List<TankState> Tanks { get; set; } = new();
}

internal sealed class Cover
{
    [JsonProperty(Required = Required.AllowNull)] public string? Id { get; set; }
    [JsonProperty(Required = Required.Always)] public double Lcg { get; set; }
    [JsonProperty(Required = Required.Always)] public double Tcg { get; set; }
    [JsonProperty(Required = Required.Always)] public double Vcg { get; set; }
    [JsonProperty(Required = Required.Always)] public string Orientation { get; set; } = "";
}

internal sealed class Cargo
{
    [JsonProperty(Required = Required.AllowNull)] public string? Name { get; set; }
    [JsonProperty(Required = Required.Always)] public double Mass { get; set; }
    [JsonProperty(Required = Required.Always)] public double Lcg { get; set; }
    [JsonProperty(Required = Required.Always)] public double Tcg { get; set; }
    [JsonProperty(Required = Required.Always)] public double Vcg { get; set; }
    [JsonProperty(Required = Required.Always)] public double Length { get; set; }
    [JsonProperty(Required = Required.Always)] public double Breadth { get; set; }
    [JsonProperty(Required = Required.Always)] public double Height { get; set; }
    [JsonProperty(Required = Required.Always)] public double CogL { get; set; }
    [JsonProperty(Required = Required.Always)] public double CogB { get; set; }
    [JsonProperty(Required = Required.Always)] public double CogH { get; set; }
}

internal sealed class TankState
{
    [JsonProperty(Required = Required.AllowNull)] public string? Identifier { get; set; }
    [JsonProperty(Required = Required.Always)] public double Volume { get; set; }
    [JsonProperty(Required = Required.Always)] public double Density { get; set; }
    [JsonProperty(Required = Required.Always)] public bool FixFsm { get; set; }
}
