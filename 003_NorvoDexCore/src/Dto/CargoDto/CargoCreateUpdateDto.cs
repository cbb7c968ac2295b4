/*
 * Holds the cargo fields passed in to create or update a cargo, as filled by
 * PackingListCargoRecord.ToCreateDto, plus a count summary for a packing-list import. Nullable
 * numbers mean "not given", and ToCreateDto leaves the dimensions null when a block file has to
 * supply them.
 */
using NorvoDex.Core.Constants;
using Rhino.Geometry;

namespace NorvoDex.Core.Dto.CargoDto
{
    public sealed class CargoCreateUpdateDto
    {
        public CargoType CargoType { get; set; }
        public string? Items { get; set; }
        public string? BlockSourcePath { get; set; }
        public string? PortOfLoading { get; set; }
        public string? PortOfDestination { get; set; }
        public string? Reference { get; set; }
        public string? Stackable { get; set; }
        public string? DeckOption { get; set; }
        public double? Weight { get; set; }
        public double? Length { get; set; }
        public double? Width { get; set; }
        public double? Height { get; set; }
        public Point3d? LocalCog { get; set; }
        /// <summary>
        /// ToCreateDto always puts the packing-list COG here, while LocalCog gets a calculated
        /// point, or Point3d.Unset, for tower sections.
        /// </summary>
        public Point3d? OriginalLocalCog { get; set; }
        public ColorBy ColorPreference { get; set; }
        public double? TowerOdSmall { get; set; }
        public double? TowerOdLarge { get; set; }
        public double? TowerAddToLengthEachSide { get; set; }
        public double? TowerFrameHeight { get; set; }
        public double? TowerFrameWidth { get; set; }
        public bool ForceScale { get; set; }
        public bool AutoGenerateLocalCog { get; set; }
    }

    public sealed class CargoImportSummary
    {
        public int ImportedRows { get; set; }
        public int InsertedCount { get; set; }
        public int FailedCount { get; set; }
    }
}
