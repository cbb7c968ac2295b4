/*
 * Gathers the data for a stability request from the Rhino document. The ship type comes from a
 * document key value, and covers and cargo come from block instances matched by key sets. Tank
 * states come from JSON stored under the document key Loco3_Tankstates. Each cover becomes a
 * centre of gravity plus an orientation class derived from the rotation angles of its instance
 * transform. Each loaded cargo becomes its weight, centre of gravity, bounding-box extents and the
 * centre's offset from the box minimum. SaveTankStates writes the same key the request reads, so
 * saved states flow into the next request, and GetBaseUrl builds a localhost address from the port
 * key.
 */
using System;
using System.Collections.Generic;
using NorvoDex.Core.Dto.StabilityDto;
using NorvoDex.Core.Models.Cargo;
using NorvoDex.Core.Utils;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using NorvoDex.Rhino.Utils.SelectionUtils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Service
{
    /// <summary>
    /// Collects Rhino document data required to build a stowage-plan request for the Loco3 stability calculation.
    /// </summary>
    public sealed class StabilityService : IStabilityService
    {
        /// <summary>
        /// Tolerance in degrees for both orientation tests. An angle counts as rotated when its
        /// magnitude exceeds this value, and as near a right angle when it is within this value of
        /// ±90, inclusive.
        /// </summary>
        private const double CoverOrientationToleranceDegrees = 10;
        private readonly ICargoService _cargoService;

        #region Constructors
        /// <summary>
        /// Initializes a new instance with the required cargo service.
        /// </summary>
        public StabilityService(ICargoService cargoService)
        {
            _cargoService = cargoService ?? throw new ArgumentNullException(nameof(cargoService));
        }
        #endregion

        #region Public Methods

        /// <inheritdoc/>
        public StabilityRequestDto GetShipStowagePlan(RhinoDoc doc)
        {
            var shipType = DocumentUtils.GetDocumentKeyValue(doc, "Ship_Type");
            // Covers and cargo are told apart only by which key set their block instances carry.
            var covers = doc.FindBlockMatchAllKeys(BlockSelectionUtils.CoverKeys);
            var cargos = doc.FindBlockMatchAllKeys(BlockSelectionUtils.CargoKeys);

            var coverDtos = GetCoverList(covers);
            var cargoDtos = GetCargoList(doc, cargos);
            var tankStates = GetTankStateList(doc);

            return new StabilityRequestDto(shipType, coverDtos, cargoDtos, tankStates);
        }
        
        /// <inheritdoc/>
        public string GetBaseUrl(RhinoDoc doc)
        {
            var port = DocumentUtils.GetDocumentKeyValue(doc, "Loco3_Port");
            if (string.IsNullOrWhiteSpace(port))
            {
                throw new InvalidOperationException("Loco3 port is not configured in the document.");
            }

            return $"http://localhost:{port}";
        }

        /// <inheritdoc/>
        public void SaveTankStates(RhinoDoc doc, IReadOnlyList<TankStateDto> tankStates)
        {
            // The list is serialized as a whole and replaces the previous value under the key that
            // GetTankStateList reads.
            var json = ObjectMapper.Serialize(tankStates);
            DocumentUtils.SetPairKeyValue(doc, "Loco3_Tankstates", json);
        }

        #endregion

        #region Methods

        private List<CoverDto> GetCoverList(IReadOnlyList<InstanceObject> coverObjects)
        {
            var coverList = new List<CoverDto>(coverObjects.Count);

            foreach (var coverObj in coverObjects)
            {
                // A cover without an Id string gets an empty id rather than being skipped.
                var coverId = coverObj.GetString("Id", "");
                var cog = coverObj.GetWorldCog();
                // An unset centre of gravity gives the cover no usable position, so it is left out
                // of the request with only a debug log.
                if (Point3d.Unset.Equals(cog))
                {
                    Logger.Debug($"Skip error for cover {coverId} and continue with next cover");
                    continue;
                }

                var orientation = GetCoverOrientation(coverObj, coverId);

                coverList.Add(new CoverDto(coverId, cog.X, cog.Y, cog.Z, orientation));
            }

            return coverList;
        }

        private List<CargoDto> GetCargoList(RhinoDoc doc, IReadOnlyList<InstanceObject> cargoObjects)
        {
            var cargoList = new List<CargoDto>(cargoObjects.Count);

            foreach (var cargoObj in cargoObjects)
            {
                // Invalid cargo objects are skipped with a warning, and valid cargo that are not
                // loaded are skipped without one, so only loaded cargo reach the request.
                if (!_cargoService.IsValidCargo(doc, cargoObj))
                {
                    Logger.Warn($"Skip invalid cargo object {cargoObj?.Id} in stability check.");
                    continue;
                }

                var cargo = _cargoService.GetCargo(doc, cargoObj);

                if (!cargo.Loaded)
                {
                    continue;
                }

                // Extents come from the world-space bounding box of the placed instance.
                var bboxCargo = cargoObj.GetWorldBoundingBox();

                if (!bboxCargo.IsValid)
                {
                    Logger.Warn($"Bounding box cargo data is invalid {cargo.Items}. Skip this cargo for stability check!!");
                    continue;
                }

                var bboxMin = bboxCargo.Min;
                var bboxMax = bboxCargo.Max;

                // Example: box min (2, 0, 0), max (12, 4, 3) and centre (7, 2, 1.5) give lengths
                // 10, 4, 3 and offsets 5, 2, 1.5 from the minimum corner.
                cargoList.Add(new CargoDto(
                    cargo.Items, cargo.Weight,
                    cargo.WorldCog.X, cargo.WorldCog.Y, cargo.WorldCog.Z,
                    bboxMax.X - bboxMin.X, bboxMax.Y - bboxMin.Y, bboxMax.Z - bboxMin.Z,
                    cargo.WorldCog.X - bboxMin.X, cargo.WorldCog.Y - bboxMin.Y, cargo.WorldCog.Z - bboxMin.Z
                ));
            }

            return cargoList;
        }

        private static List<TankStateDto> GetTankStateList(RhinoDoc doc)
        {
            const string docKeyName = "Loco3_Tankstates";

            var userString = DocumentUtils.GetDocumentKeyValue(doc, docKeyName);
            // A blank value, a null deserialization result or a parse failure each yield an empty
            // list, so a bad stored value does not stop the request from being built.
            if (string.IsNullOrWhiteSpace(userString))
            {
                return new List<TankStateDto>();
            }

            try
            {
                return ObjectMapper.DeserializeList<TankStateDto>(userString) ?? new List<TankStateDto>();
            }
            catch (Exception ex)
            {
                Logger.Warn($"Failed to deserialize loco3 tank states. Continue with empty tank list. {ex.Message}");
                return new List<TankStateDto>();
            }
        }

        /// <summary>
        /// Checked in order: Y near ±90° gives BULKHEAD, else any X or Y tilt above tolerance
        /// gives PANEL_TRANSVERSE, else Z near ±90° gives PANEL_LONGITUDINAL, else PANEL_TRANSVERSE.
        /// </summary>
        private static CoverOrientation GetCoverOrientation(InstanceObject coverObj, string coverId)
        {
            // An invalid or non-affine transform is not split into angles, so the cover falls back
            // to PANEL_TRANSVERSE.
            if (!TryGetCoverRotationAnglesDegrees(coverObj.InstanceXform, out var rotationAngles))
            {
                Logger.Warn($"Cover {coverId} rotation is invalid. Default to {CoverOrientation.PANEL_TRANSVERSE}.");
                return CoverOrientation.PANEL_TRANSVERSE;
            }

            var yMatch = IsNearRightAngleRotation(rotationAngles.Y);
            // xMatch is true for a tilt above tolerance about X or about Y. Because yMatch is
            // checked first, a Y near ±90 still gives BULKHEAD. Examples: Y 30 gives
            // PANEL_TRANSVERSE; X 0, Y 0, Z 88 gives PANEL_LONGITUDINAL; X 0, Y 0, Z 45 gives
            // PANEL_TRANSVERSE.
            var xMatch = HasMeaningfulRotation(rotationAngles.Y) || HasMeaningfulRotation(rotationAngles.X);
            var zMatch = IsNearRightAngleRotation(rotationAngles.Z);

            if (yMatch)
            {
                return CoverOrientation.BULKHEAD;
            }

            if (xMatch)
            {
                return CoverOrientation.PANEL_TRANSVERSE;
            }

            if (!zMatch)
            {
                return CoverOrientation.PANEL_TRANSVERSE;
            }

            return CoverOrientation.PANEL_LONGITUDINAL;
        }

        private static bool TryGetCoverRotationAnglesDegrees(Transform transform, out RotationAngles rotationAngles)
        {
            rotationAngles = default;

            // Only valid affine transforms are decomposed. Otherwise the angles stay default and
            // false is returned.
            if (!transform.IsValid || !transform.IsAffine)
            {
                return false;
            }

            // R = Rz * Ry * Rx
            double xDeg = Math.Atan2(transform.M10, transform.M00);

            // For this rotation order -M20 is the sine of the Y angle. Clamping it to [-1, 1]
            // keeps Asin from returning NaN when rounding pushes the value just past ±1.
            double ySin = Math.Min(1.0, Math.Max(-1.0, -transform.M20));
            double yDeg = Math.Asin(ySin);

            // The three angles are still in radians here; they are converted and normalized in the
            // constructor call below.
            double zDeg = Math.Atan2(transform.M21, transform.M22);

            // The constructor takes (x, y, z), so X receives atan2(M21, M22), the rotation about X
            // for this order, and Z receives atan2(M10, M00), the rotation about Z.
            rotationAngles = new RotationAngles(
                MathUtils.NormalizeAngleDegrees(MathUtils.RadiansToAngle(zDeg)),
                MathUtils.NormalizeAngleDegrees(MathUtils.RadiansToAngle(yDeg)),
                MathUtils.NormalizeAngleDegrees(MathUtils.RadiansToAngle(xDeg)));

            Logger.Debug($"Rotation angle x,y,z: {MathUtils.RadiansToAngle(zDeg):F2}, {MathUtils.RadiansToAngle(yDeg):F2}, {MathUtils.RadiansToAngle(xDeg):F2}");
            return true;
        }

        private static bool HasMeaningfulRotation(double angleDegrees)
        {
            // The comparison is strict and ignores sign: exactly 10 degrees is not meaningful,
            // while 10.5 or -10.5 is.
            return Math.Abs(angleDegrees) > CoverOrientationToleranceDegrees;
        }

        private static bool IsNearRightAngleRotation(double angleDegrees)
        {
            // Example: -95 gives |95 - 90| = 5 and matches, 79 gives 11 and does not, and 80 and
            // 100 both match.
            return Math.Abs(Math.Abs(angleDegrees) - 90) <= CoverOrientationToleranceDegrees;
        }

        /// <summary>
        /// Immutable holder for one cover's three rotation angles in degrees.
        /// </summary>
        private readonly struct RotationAngles
        {
            public RotationAngles(double x, double y, double z)
            {
                X = x;
                Y = y;
                Z = z;
            }

            public double X { get; }

            public double Y { get; }

            public double Z { get; }
        }
        #endregion
    }
}
