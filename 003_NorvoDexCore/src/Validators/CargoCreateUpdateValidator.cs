/*
 * Checks a cargo create/update form before submission and builds its port-based reference.
 * TryValidate runs its checks in a fixed order and reports the first failure as a message, and
 * CanSubmit keeps only the pass/fail result. AreDimensionsRequired decides whether explicit
 * dimensions are needed, and both the auto-CoG path and the manual-CoG path consult it.
 */
using NorvoDex.Core.Dto.CargoDto;
using NorvoDex.Core.Utils;
using Rhino.Geometry;
using System;

namespace NorvoDex.Core.Validators
{
    public static class CargoCreateUpdateValidator
    {
        public static bool CanSubmit(CargoCreateUpdateDto dto)
        {
            return TryValidate(dto, out _);
        }

        /// <summary>
        /// Dimensions are needed when scaling is forced or no block source path is given, so a path
        /// with forceScale false needs none.
        /// </summary>
        public static bool AreDimensionsRequired(string? blockSourcePath, bool forceScale)
        {
            return forceScale || string.IsNullOrWhiteSpace(blockSourcePath);
        }

        /// <summary>
        /// Trims both ports and joins them with a hyphen, so " A " and "B" give "A-B"; returns an
        /// empty string if either port is missing or blank.
        /// </summary>
        public static string BuildReference(string portOfLoading, string portOfDestination)
        {
            string fromPort = portOfLoading?.Trim();
            string toPort = portOfDestination?.Trim();
            if (string.IsNullOrWhiteSpace(fromPort) || string.IsNullOrWhiteSpace(toPort))
            {
                return string.Empty;
            }

            return fromPort + "-" + toPort;
        }

        public static bool TryValidate(CargoCreateUpdateDto dto, out string message)
        {
            if (dto is null)
            {
                message = "Cargo is missing.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(dto.Items))
            {
                message = "Items is required.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(dto.PortOfLoading) || string.IsNullOrWhiteSpace(dto.PortOfDestination))
            {
                message = "POL and POD are required.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(dto.Reference))
            {
                message = "Reference is required.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(dto.Stackable) || string.IsNullOrWhiteSpace(dto.DeckOption))
            {
                message = "Stackable and Deck option are required.";
                return false;
            }

            if (!dto.Weight.HasValue || dto.Weight.Value <= 0)
            {
                message = "Weight must be a positive number.";
                return false;
            }

            if (dto.AutoGenerateLocalCog)
            {
                bool dimensionsRequired = AreDimensionsRequired(dto.BlockSourcePath, dto.ForceScale);
                if (!dimensionsRequired)
                {
                    message = null;
                    return true;
                }

                if (!dto.Length.HasValue || dto.Length.Value <= 0 ||
                    !dto.Width.HasValue || dto.Width.Value <= 0 ||
                    !dto.Height.HasValue || dto.Height.Value <= 0)
                {
                    message = "Length, Width, Height and Weight must be positive numbers.";
                    return false;
                }

                message = null;
                return true;
            }

            // A manual CoG must exist and have every coordinate above zero before the dimensions
            // are considered.
            if (!TryGetPositiveLocalCog(dto.LocalCog, out Point3d localCogValue, out message))
            {
                return false;
            }

            // Without required dimensions there is no box to check the CoG against, so the DTO
            // passes.
            bool requiresDimensions = AreDimensionsRequired(dto.BlockSourcePath, dto.ForceScale);
            if (!requiresDimensions)
            {
                message = null;
                return true;
            }

            if (!dto.Length.HasValue || dto.Length.Value <= 0 ||
                !dto.Width.HasValue || dto.Width.Value <= 0 ||
                !dto.Height.HasValue || dto.Height.Value <= 0)
            {
                message = "Length, Width, Height and Weight must be positive numbers.";
                return false;
            }

            // The CoG must lie strictly inside the box measured from its origin corner: length 4
            // with CoG X 4 fails, and X 3.9 passes.
            if (localCogValue.X >= dto.Length.Value ||
                localCogValue.Y >= dto.Width.Value ||
                localCogValue.Z >= dto.Height.Value)
            {
                message = "Local CoG must stay within the cargo dimensions.";
                return false;
            }

            message = null;
            return true;
        }

        /// <summary>
        /// Leaves value as Point3d.Unset when LocalCog is absent; otherwise it hands back the point
        /// even when a coordinate is zero or negative, together with the failure message.
        /// </summary>
        private static bool TryGetPositiveLocalCog(Point3d? localCog, out Point3d value, out string message)
        {
            value = Point3d.Unset;
            if (!localCog.HasValue)
            {
                message = "Local CoG is required.";
                return false;
            }

            value = localCog.Value;
            if (value.X <= 0 || value.Y <= 0 || value.Z <= 0)
            {
                message = "Local CoG must be a positive point.";
                return false;
            }

            message = null;
            return true;
        }
    }
}
