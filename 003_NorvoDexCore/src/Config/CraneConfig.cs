/*
 * Plain settings classes that a JSON file is deserialized into, describing each ship type's
 * cranes: their luffing limits, jib geometry, distance limits and load chart. Nested points and
 * chart rows convert to Rhino `Point3d` values and crane DTO load-chart points on request.
 * `CraneConfigProvider` does the checking; these classes hold only defaults.
 */
using Rhino.Geometry;
using NorvoDex.Core.Dto;
using CraneDto = NorvoDex.Core.Dto.CraneDto;
using System.Text.Json.Serialization;

namespace NorvoDex.Core.Config
{
    public sealed class CraneConfig
    {
        /// <summary>
        /// An empty list here is rejected by `CraneConfigProvider.Validate`.
        /// </summary>
        public List<CraneShipConfig> Ships { get; set; } = new();
    }

    public sealed class CraneShipConfig
    {
        public string ShipType { get; set; } = string.Empty;
        /// <summary>
        /// Crane ids in this list must be unique and at least 1 once validated.
        /// </summary>
        public List<CranePositionConfig> Cranes { get; set; } = new();
    }

    public sealed class CranePositionConfig
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public double MinLuffingDeg { get; set; }
        public double MaxLuffingDeg { get; set; }
        public CranePointConfig SwingBasePoint { get; set; } = new();
        public double JibLengthMm { get; set; }
        public double JibWeightTons { get; set; }
        public CranePointConfig LocalJibCogMm { get; set; } = new();
        public double HingeOffsetMm { get; set; }
        public double HookRollRadiusMm { get; set; }
        public double MaxDistanceInMm { get; set; }
        public double MinDistanceInMm { get; set; }
        /// <summary>
        /// Validation requires strictly ascending `RadiusMm` down the list. Load values are not
        /// checked.
        /// </summary>
        public List<CraneLoadChartPointConfig> LoadChart { get; set; } = new();
    }

    public sealed class CraneLoadChartPointConfig
    {
        public double RadiusMm { get; set; }
        public double LoadTons { get; set; }

        /// <summary>
        /// Copies the radius and load unchanged into a new DTO point.
        /// </summary>
        public CraneDto.LoadChartPoint ToLoadChartPoint() => new(RadiusMm, LoadTons);
    }

    public sealed class CranePointConfig
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        /// <summary>
        /// Builds a new point from the three coordinates as stored, with no unit conversion.
        /// </summary>
        public Point3d ToPoint3d() => new(X, Y, Z);
    }
}
