/*
 * Collects the per-cargo inputs for a lashing calculation: mass, wind and sea exposed areas in two
 * directions, friction, lever arms and selected position indices. A fluent builder sets them one
 * by one or in pairs. Each With method writes straight into a single held instance and returns the
 * builder, so calls chain in any order and a later call overwrites an earlier value for the same
 * property.
 */
namespace NorvoDex.Core.Dto.CargoDto
{
    public class CargoLashingCalculatedData
    {
        /// <summary>
        /// Applied through the Friction initializer, so a record built without WithFriction carries
        /// 0.3 rather than zero.
        /// </summary>
        private const double DefaultFriction = 0.3;

        /// <summary>
        /// Starts as an empty string, not null, so it can be used in text without a null check.
        /// </summary>
        public string CargoName { get; set; } = string.Empty;

        public double CargoMass { get; set; }

        public double WindExposedAreaTransverse { get; set; }

        public double WindExposedAreaLongitudinal { get; set; }

        public double SeaExposedAreaTransverse { get; set; }

        public double SeaExposedAreaLongitudinal { get; set; }

        public double Friction { get; set; } = DefaultFriction;

        public double TippingLeverArm { get; set; }

        public double StabilityLeverArm { get; set; }

        /// <summary>
        /// Plain integers with no range check here; a position that is never set stays at 0.
        /// </summary>
        public int SelectedVerticalPosition { get; set; }

        public int SelectedLongitudinalPosition { get; set; }
    }

    public sealed class CargoLashingCalculatedDataBuilder
    {
        /// <summary>
        /// Created once per builder, and every With call mutates this same object.
        /// </summary>
        private readonly CargoLashingCalculatedData _data = new();

        public CargoLashingCalculatedDataBuilder WithCargoName(string value)
        {
            _data.CargoName = value;
            return this;
        }

        public CargoLashingCalculatedDataBuilder WithCargoMass(double value)
        {
            _data.CargoMass = value;
            return this;
        }

        public CargoLashingCalculatedDataBuilder WithFriction(double value)
        {
            _data.Friction = value;
            return this;
        }

        public CargoLashingCalculatedDataBuilder WithWindExposedAreaTransverse(double value)
        {
            _data.WindExposedAreaTransverse = value;
            return this;
        }

        public CargoLashingCalculatedDataBuilder WithWindExposedAreaLongitudinal(double value)
        {
            _data.WindExposedAreaLongitudinal = value;
            return this;
        }

        /// <summary>
        /// Sets both wind areas in one call, the same as calling the transverse and longitudinal
        /// setters in turn.
        /// </summary>
        public CargoLashingCalculatedDataBuilder WithWindExposedArea(double transverse, double longitudinal)
        {
            _data.WindExposedAreaTransverse = transverse;
            _data.WindExposedAreaLongitudinal = longitudinal;
            return this;
        }

        public CargoLashingCalculatedDataBuilder WithSeaExposedAreaTransverse(double value)
        {
            _data.SeaExposedAreaTransverse = value;
            return this;
        }

        public CargoLashingCalculatedDataBuilder WithSeaExposedAreaLongitudinal(double value)
        {
            _data.SeaExposedAreaLongitudinal = value;
            return this;
        }

        public CargoLashingCalculatedDataBuilder WithSeaExposedArea(double transverse, double longitudinal)
        {
            _data.SeaExposedAreaTransverse = transverse;
            _data.SeaExposedAreaLongitudinal = longitudinal;
            return this;
        }

        public CargoLashingCalculatedDataBuilder WithTippingLeverArm(double value)
        {
            _data.TippingLeverArm = value;
            return this;
        }

        public CargoLashingCalculatedDataBuilder WithStabilityLeverArm(double value)
        {
            _data.StabilityLeverArm = value;
            return this;
        }

        /// <summary>
        /// Sets the tipping arm first, then the stability arm; nothing here relates the two values.
        /// </summary>
        public CargoLashingCalculatedDataBuilder WithLeverArms(double tipping, double stability)
        {
            _data.TippingLeverArm = tipping;
            _data.StabilityLeverArm = stability;
            return this;
        }

        public CargoLashingCalculatedDataBuilder WithSelectedVerticalPosition(int value)
        {
            _data.SelectedVerticalPosition = value;
            return this;
        }

        public CargoLashingCalculatedDataBuilder WithSelectedLongitudinalPosition(int value)
        {
            _data.SelectedLongitudinalPosition = value;
            return this;
        }

        public CargoLashingCalculatedDataBuilder WithSelectedPositions(int verticalPosition, int longitudinalPosition)
        {
            _data.SelectedVerticalPosition = verticalPosition;
            _data.SelectedLongitudinalPosition = longitudinalPosition;
            return this;
        }

        /// <summary>
        /// Returns the held instance itself, not a copy, so With calls made after Build still
        /// change the object already returned, and a second Build yields the same reference.
        /// </summary>
        public CargoLashingCalculatedData Build()
        {
            return _data;
        }
    }
}
