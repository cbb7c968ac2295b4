/*
 * Orients a shackle at a spreader attachment. The pin axis is the spreader frame's Y axis. The
 * load axis is the sum of the unit directions to the one or two connected sling ends, with its
 * component along the pin removed and then normalised. Any invalid point, zero-length sling or
 * direction that cannot be resolved raises an InvalidOperationException naming the spreader role
 * and level.
 */
using System;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Utils;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.CraneRigging
{
    internal static class SpreaderShacklePlacementBuilder
    {
        public static SpreaderShacklePlacement Create(
            SpreaderPlacement spreaderPlacement,
            SpreaderAttachmentLevel level,
            Point3d attachmentPoint,
            params Point3d[] oppositeSlingEndpoints)
        {
            if (spreaderPlacement == null)
                throw new ArgumentNullException(nameof(spreaderPlacement));
            if (!attachmentPoint.IsValid)
            {
                throw InvalidPlacement(
                    spreaderPlacement.Role,
                    level,
                    "has an invalid attachment point");
            }
            // Two endpoints are for a sling pair meeting at one attachment, such as two hook legs.
            if (oppositeSlingEndpoints == null || oppositeSlingEndpoints.Length is < 1 or > 2)
            {
                throw InvalidPlacement(
                    spreaderPlacement.Role,
                    level,
                    "must have exactly one or two connected straight sling endpoints");
            }

            Vector3d pinAxis = spreaderPlacement.ResolveFrame().YAxis;
            var resultantSlingDirection = Vector3d.Zero;
            foreach (Point3d oppositeSlingEndpoint in oppositeSlingEndpoints)
            {
                if (!oppositeSlingEndpoint.IsValid)
                {
                    throw InvalidPlacement(
                        spreaderPlacement.Role,
                        level,
                        "has an invalid sling endpoint");
                }

                // Each direction is normalised before summing so that a longer sling does not
                // outweigh a shorter one.
                var slingDirection = oppositeSlingEndpoint - attachmentPoint;
                if (!MathUtils.TryGetUnitVector(slingDirection, out slingDirection))
                {
                    throw InvalidPlacement(
                        spreaderPlacement.Role,
                        level,
                        "has a zero-length straight sling");
                }
                resultantSlingDirection += slingDirection;
            }

            // Two opposite slings sum to zero and leave no direction.
            if (!MathUtils.TryGetUnitVector(resultantSlingDirection, out resultantSlingDirection))
            {
                throw InvalidPlacement(
                    spreaderPlacement.Role,
                    level,
                    "has cancelling sling directions");
            }

            // Projects the resultant onto the plane perpendicular to the pin. Example: resultant
            // (0, 0.6, 0.8) with pin (0, 1, 0) gives an axial part of 0.6, a remainder (0, 0,
            // 0.8), and a unit load axis (0, 0, 1).
            double axialComponent = resultantSlingDirection.X * pinAxis.X
                + resultantSlingDirection.Y * pinAxis.Y
                + resultantSlingDirection.Z * pinAxis.Z;
            var loadDirection = new Vector3d(
                resultantSlingDirection.X - axialComponent * pinAxis.X,
                resultantSlingDirection.Y - axialComponent * pinAxis.Y,
                resultantSlingDirection.Z - axialComponent * pinAxis.Z);
            // A resultant lying along the pin leaves nothing after projection.
            if (!MathUtils.TryGetUnitVector(loadDirection, out loadDirection))
            {
                throw InvalidPlacement(
                    spreaderPlacement.Role,
                    level,
                    "has no resolvable load direction perpendicular to the shackle pin");
            }

            return new SpreaderShacklePlacement
            {
                SpreaderRole = spreaderPlacement.Role,
                Level = level,
                AttachmentPoint = attachmentPoint,
                PinAxis = pinAxis,
                LoadAxis = loadDirection
            };
        }

        /// <summary>
        /// Role and level are lower-cased into the message, for example "Spreader top bottom
        /// shackle placement has a zero-length straight sling."
        /// </summary>
        private static InvalidOperationException InvalidPlacement(
            SpreaderRole role,
            SpreaderAttachmentLevel level,
            string reason)
        {
            return new InvalidOperationException(
                $"Spreader {role.ToString().ToLowerInvariant()} {level.ToString().ToLowerInvariant()} shackle placement {reason}.");
        }
    }
}
