namespace NorvoDex.Core.Config
{
    /// <summary>
    /// Central defaults for standard cargo lashing geometry.
    /// </summary>
    public static class StandardCargoLashingConfig
    {
        /// <summary>
        /// Default relative height ratio for base/top lashing anchors.
        /// </summary>
        public const double DefaultTopAnchorHeightRatio = 1.0 / 3.0;

        /// <summary>
        /// Default edge gap distance added on both cargo ends for along-length lashing spans [mm].
        /// </summary>
        public const double DefaultEdgeGapAlongLength = 0.0;

        /// <summary>
        /// Default perpendicular inner offset for D- and U-ring anchors from the cargo edge [mm].
        /// </summary>
        public const double DefaultDRingInnerOffset = 0.0;
    }
}
