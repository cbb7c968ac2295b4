/*
 * Carries the values shown on a cargo label and derives area, volume and pressure load from them,
 * returning null rather than a number whenever an input is missing. The two result types report
 * the outcome of a batch label update, with per-cargo failures and an overall error message.
 */
using System;

namespace NorvoDex.Core.Dto.CargoDto
{
    public sealed class CargoLabelData
    {
        public string? Item { get; set; }

        public double? Length { get; set; }

        public double? Width { get; set; }

        public double? Height { get; set; }

        public double? Weight { get; set; }

        public string? PortOfLoading { get; set; }
        public string? PortOfDestination { get; set; }
        public string? Reference { get; set; }
        public string? Stackable { get; set; }
        public string? StowageRequirement { get; set; }

        public double? Area
        {
            get
            {
                if (!Length.HasValue || !Width.HasValue)
                {
                    return null;
                }

                return Length.Value * Width.Value;
            }
        }

        public double? Volume
        {
            get
            {
                if (!Length.HasValue || !Width.HasValue || !Height.HasValue)
                {
                    return null;
                }

                return Length.Value * Width.Value * Height.Value;
            }
        }

        public double? PressureLoad
        {
            get
            {
                // Reports null for a missing or non-positive weight or area, which also keeps the
                // division away from zero; e.g. Length 4 and Width 2.5 give Area 10, and Weight 20
                // then gives 2.
                if (!Area.HasValue || Area.Value <= 0 || !Weight.HasValue || Weight.Value <= 0)
                {
                    return null;
                }

                return Weight.Value / Area.Value;
            }
        }
    }

    public sealed class CargoLabelUpdateFailure
    {
        public CargoLabelUpdateFailure(Guid cargoId, string error)
        {
            CargoId = cargoId;
            // A null message is stored as empty so callers need no null check.
            Error = error ?? string.Empty;
        }

        public Guid CargoId { get; }

        public string Error { get; }
    }

    public sealed class CargoLabelUpdateResult
    {
        public CargoLabelUpdateResult(int requested, int updated, int skipped, System.Collections.Generic.IEnumerable<CargoLabelUpdateFailure>? failures = null, string? error = null)
        {
            Requested = requested;
            Updated = updated;
            Skipped = skipped;
            // ToArray copies the passed sequence, so later changes to the caller's collection do
            // not alter Failures or Failed.
            Failures = failures is null
                ? Array.Empty<CargoLabelUpdateFailure>()
                : System.Linq.Enumerable.ToArray(failures);
            Error = error ?? string.Empty;
        }

        public int Requested { get; }
        public int Updated { get; }
        public int Skipped { get; }
        public int Failed => Failures.Count;
        public System.Collections.Generic.IReadOnlyList<CargoLabelUpdateFailure> Failures { get; }
        public string Error { get; }
        /// <summary>
        /// Success needs both an empty general error and no per-cargo failures; Requested, Updated
        /// and Skipped are not checked against each other.
        /// </summary>
        public bool Success => string.IsNullOrEmpty(Error) && Failed == 0;
    }
}
