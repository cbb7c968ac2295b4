using System;

namespace NorvoDex.Core.Constants
{
    /// <summary>
    /// Bitmask values for optional cargo label HTML fields.
    /// </summary>
    [Flags]
    public enum CargoLabelField
    {
        /// <summary>
        /// Each value is a distinct bit, so fields combine with OR; Length | Width is 6.
        /// </summary>
        None = 0,
        Item = 1,
        Length = 2,
        Width = 4,
        Height = 8,
        Area = 16,
        Volume = 32,
        Weight = 64,
        PortOfLoading = 128,
        PortOfDestination = 256,
        Reference = 512,
        Stackable = 1024,
        StowageRequirement = 2048,
        PressureLoad = 4096,
    }
}
