/*
 * Turns one cargo-securing input into a report snapshot. Calculate first gathers advisory messages
 * and stops early when B/GM is below 4. Otherwise it derives accelerations from reference tables,
 * scaled by a speed-length correction and a B/GM position correction, and turns them into sliding
 * forces and a tipping moment. It then adds each lashing's contribution to capacity under both the
 * Advanced and the alternative method, and the selected method decides which set of sums feeds the
 * final capacities. One messages list is created at the start, appended to along the way and
 * handed to the snapshot, while LashingReportCalculatorFactory builds the reference data from
 * configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvoDex.Core.Dto.LashingDto;
using NorvoDex.Core.Config;
using NorvoDex.Core.Utils;

namespace NorvoDex.Core.Service
{
    /// <summary>
    /// The only instance state is the read-only reference data, so each Calculate call works from
    /// its input and that data alone.
    /// </summary>
    public sealed class LashingReportCalculator : Abstraction.ILashingReportCalculator
    {
        /// <summary>
        /// Divides a lashing's MaxSecuringLoad to get its Advanced capacity; MSL 100 gives about
        /// 66.67.
        /// </summary>
        private const double AdvancedCapacityDivisor = 1.5;
        /// <summary>
        /// Divides MaxSecuringLoad for the alternative method; MSL 100 gives about 74.07.
        /// </summary>
        private const double AlternativeCapacityDivisor = 1.35;
        /// <summary>
        /// Scales the summed alternative tipping contributions both in the tipping capacities and
        /// in the breakdown rows, so the two figures agree.
        /// </summary>
        private const double AlternativeTippingReduction = 0.9;
        /// <summary>
        /// With the horizontal limit below, a lashing whose vertical angle is under 45 and whose
        /// horizontal angle is over 45 is left out of alternative tipping; both comparisons are
        /// strict, so an angle of exactly 45 never excludes.
        /// </summary>
        private const double TippingExclusionVerticalLimit = 45;
        /// <summary>
        /// Also the threshold above which a kept lashing is flagged as high beta.
        /// </summary>
        private const double TippingExclusionHorizontalLimit = 45;

        /// <summary>
        /// Position lists, acceleration tables, position corrections and choice labels; the tables
        /// are indexed by the positions found in these lists.
        /// </summary>
        private readonly LashingReportReferenceData _referenceData;

        public LashingReportCalculator(LashingReportReferenceData referenceData)
        {
            // Null reference data is rejected here, so later lookups need no null checks.
            _referenceData = referenceData ?? throw new ArgumentNullException(nameof(referenceData));
        }

        /// <summary>
        /// Runs the steps in a fixed order. Messages come first so input warnings lead the list,
        /// then the B/GM check, accelerations, angle warnings, forces, per-lashing sums and tipping
        /// notes. Throws ArgumentNullException for null input.
        /// </summary>
        public LashingSnapshot Calculate(LashingReportInput input)
        {
            if (input == null)
            {
                throw new ArgumentNullException(nameof(input));
            }

            // A selection that is not found in the position lists falls back to index 0, so an
            // unknown position uses the first row or column.
            int selectedVerticalIndex = GetSelectedIndex(_referenceData.VerticalPositions, input.SelectedVerticalPosition);
            int selectedLongitudinalIndex = GetSelectedIndex(_referenceData.LongitudinalPositions, input.SelectedLongitudinalPosition);
            // BuildMessages only reports and never stops the calculation; Lpp below 30 still
            // continues, with a speed-length correction of 0.
            List<string> messages = BuildMessages(input.Lpp, input.Beam, input.Speed, input.Gm);

            // A GM of zero or below yields 0 instead of dividing, which forces the early return
            // below. Example: beam 32 and GM 4 give 8.
            double beamOverGm = input.Gm > 0 ? input.Beam / input.Gm : 0;
            // Below 4, the snapshot carries only the messages gathered so far, and no
            // accelerations, forces or capacities are set. When both beam and GM are positive,
            // BuildMessages has already added the B/GM < 4 warning. When either one is not
            // positive, no message explains the empty result.
            if (IsNotValidGm(beamOverGm))
            {
                return new LashingSnapshot
                {
                    Messages = messages
                };
            }

            AccelerationCalculation acceleration = CalculateAccelerations(
                input,
                selectedVerticalIndex,
                selectedLongitudinalIndex,
                beamOverGm);

            // The range check uses vertical angles only; with no lashings both extremes are 0, so
            // no warning is added.
            AngleSummary angleSummary = CalculateAngleSummary(input.Lashings);
            AddAngleWarnings(angleSummary.MinimumAngle, angleSummary.MaximumAngle, messages);

            // Forces need the selected accelerations, and the lashing sums need the selected
            // vertical acceleration for the longitudinal friction term, so this order is required.
            ForceCalculation forces = CalculateForces(input, acceleration);
            LashingAggregation lashing = CalculateLashingData(input, forces, acceleration.VerticalAcceleration);
            // Tipping notes are added last, and only for non-Advanced methods.
            AddTippingMessages(input.SelectedCalculationMethod, lashing, messages);

            return CreateSnapshot(
                input,
                messages,
                acceleration,
                forces,
                lashing);
        }

        /// <summary>
        /// Fills full tables over every vertical and longitudinal position for the report, then
        /// picks the selected cell. A transverse value is the base value times the speed-length
        /// correction times the row's position correction, while the per-row and per-column arrays
        /// use only the speed-length correction. BaseTransverseAccelerations needs one row per
        /// vertical position and one column per longitudinal position.
        /// BaseLongitudinalAccelerations needs one value per vertical position and
        /// BaseVerticalAccelerations one per longitudinal position.
        /// </summary>
        private AccelerationCalculation CalculateAccelerations(
            LashingReportInput input,
            int selectedVerticalIndex,
            int selectedLongitudinalIndex,
            double beamOverGm)
        {
            double speedLengthCorrection = CalculateSpeedLengthCorrection(input.Lpp, input.Speed);
            double[,] transverseAccelerationMatrix = new double[_referenceData.VerticalPositions.Count, _referenceData.LongitudinalPositions.Count];
            double[] verticalAccelerations = new double[_referenceData.VerticalPositions.Count];
            double[] longitudinalAccelerations = new double[_referenceData.LongitudinalPositions.Count];
            List<AccelerationTableRow> transverseRows = new List<AccelerationTableRow>(_referenceData.VerticalPositions.Count);

            for (int verticalIndex = 0; verticalIndex < _referenceData.VerticalPositions.Count; verticalIndex++)
            {
                // The position correction depends only on the row, so it is computed once per
                // vertical position. Example: base 5.0, speed-length correction 1.0 and position
                // correction 0.8 give 4.0.
                double positionCorrection = CalculatePositionCorrection(verticalIndex, beamOverGm);
                double[] transverseRow = new double[_referenceData.LongitudinalPositions.Count];
                for (int longitudinalIndex = 0; longitudinalIndex < _referenceData.LongitudinalPositions.Count; longitudinalIndex++)
                {
                    transverseRow[longitudinalIndex] = _referenceData.BaseTransverseAccelerations[verticalIndex][longitudinalIndex] * speedLengthCorrection * positionCorrection;
                    transverseAccelerationMatrix[verticalIndex, longitudinalIndex] = transverseRow[longitudinalIndex];
                }

                // This per-vertical-position array is filled from BaseLongitudinalAccelerations.
                // It is passed along with each transverse row and later reported as
                // LongitudinalAcceleration.
                verticalAccelerations[verticalIndex] = _referenceData.BaseLongitudinalAccelerations[verticalIndex] * speedLengthCorrection;
                transverseRows.Add(AccelerationTableRow.FromValues(_referenceData.VerticalPositions[verticalIndex].Label, transverseRow, verticalAccelerations[verticalIndex]));
            }

            for (int longitudinalIndex = 0; longitudinalIndex < _referenceData.LongitudinalPositions.Count; longitudinalIndex++)
            {
                // This per-longitudinal-position array is filled from BaseVerticalAccelerations
                // and supplies VerticalAcceleration and the single vertical table row.
                longitudinalAccelerations[longitudinalIndex] = _referenceData.BaseVerticalAccelerations[longitudinalIndex] * speedLengthCorrection;
            }

            // The selected values are read at the selected indexes. If a position list is empty,
            // the arrays have length 0 and reading index 0 throws IndexOutOfRangeException.
            return new AccelerationCalculation
            {
                SpeedLengthCorrection = speedLengthCorrection,
                BeamOverGm = beamOverGm,
                TransverseAcceleration = transverseAccelerationMatrix[selectedVerticalIndex, selectedLongitudinalIndex],
                VerticalAcceleration = longitudinalAccelerations[selectedLongitudinalIndex],
                LongitudinalAcceleration = verticalAccelerations[selectedVerticalIndex],
                TransverseRows = transverseRows,
                VerticalRows = new[] { AccelerationTableRow.FromValues("Vertical az", longitudinalAccelerations, null) }
            };
        }

        /// <summary>
        /// Weight uses standard gravity, 9.81. The wind and sea terms are added to the inertia
        /// force as given, with no multiplication here. Example: mass 20, transverse acceleration
        /// 5, wind 10 and sea 2 give a transverse force of 112, and a tipping lever arm of 1.5
        /// gives a moment of 168.
        /// </summary>
        private static ForceCalculation CalculateForces(LashingReportInput input, AccelerationCalculation acceleration)
        {
            double weightForce = input.CargoMass * 9.81;
            double transverseForce = (input.CargoMass * acceleration.TransverseAcceleration) + input.WindExposedAreaTransverse + input.SeaExposedAreaTransverse;
            double longitudinalForce = (input.CargoMass * acceleration.LongitudinalAcceleration) + input.WindExposedAreaLongitudinal + input.SeaExposedAreaLongitudinal;
            double tippingMoment = transverseForce * input.TippingLeverArm;

            return new ForceCalculation
            {
                WeightForce = weightForce,
                TransverseForce = transverseForce,
                LongitudinalForce = longitudinalForce,
                TippingMoment = tippingMoment
            };
        }

        /// <summary>
        /// Walks each lashing once and adds its capacity to both the Advanced and the alternative
        /// sums, so both methods are always available for the breakdown rows. Only the final
        /// capacities choose one set, based on the selected method. The exclusion and high-beta
        /// lists are filled for every method, but they only change the alternative tipping sums.
        /// </summary>
        private LashingAggregation CalculateLashingData(LashingReportInput input, ForceCalculation forces, double verticalAcceleration)
        {
            List<LashingCalculationRow> calculationRows = new List<LashingCalculationRow>(input.Lashings.Count);
            List<int> excludedLashings = new List<int>();
            List<int> highBetaLashings = new List<int>();
            double advancedForward = 0;
            double advancedAft = 0;
            double advancedPort = 0;
            double advancedStarboard = 0;
            double advancedTipPort = 0;
            double advancedTipStarboard = 0;
            double alternativeForward = 0;
            double alternativeAft = 0;
            double alternativePort = 0;
            double alternativeStarboard = 0;
            double alternativeTipPort = 0;
            double alternativeTipStarboard = 0;

            foreach (LashingInputData lashing in input.Lashings)
            {
                // Example: vertical 45 and horizontal 60 give atan(1 / 0.5), about 63.4 degrees.
                double adjustedAngle = CalculateAdjustedAngle(lashing.VerticalAngle, lashing.HorizontalAngle);
                // Advanced takes the plain vertical angle for the lever arm, and other methods
                // take the adjusted angle.
                double leverArmAngle = input.SelectedCalculationMethod == LashingCalculationMethod.Advanced ? lashing.VerticalAngle : adjustedAngle;
                // Example: horizontal distance 2 at an angle of 30 gives a lever arm of 1.0; a
                // negative angle gives a negative lever arm.
                double leverArm = lashing.HorizontalDistance * Math.Sin(MathUtils.AngleToRadians(leverArmAngle));
                // Example: friction 0.3 and vertical angle 30 give 0.3 × 0.5 + 0.866, about 1.016.
                double advancedFactor = input.Friction * Math.Sin(MathUtils.AngleToRadians(lashing.VerticalAngle)) + Math.Cos(MathUtils.AngleToRadians(lashing.VerticalAngle));
                double advancedCs = lashing.MaxSecuringLoad / AdvancedCapacityDivisor;

                // Fx scales the cosine term by the sine of the horizontal angle and feeds forward
                // and aft, while Fy uses the cosine and feeds port and starboard. Example:
                // friction 0.3, vertical 0 and horizontal 90 give Fx of 1 and Fy close to 0.
                double alternativeFx = input.Friction * Math.Sin(MathUtils.AngleToRadians(lashing.VerticalAngle)) + Math.Cos(MathUtils.AngleToRadians(lashing.VerticalAngle)) * Math.Sin(MathUtils.AngleToRadians(lashing.HorizontalAngle));
                double alternativeFy = input.Friction * Math.Sin(MathUtils.AngleToRadians(lashing.VerticalAngle)) + Math.Cos(MathUtils.AngleToRadians(lashing.VerticalAngle)) * Math.Cos(MathUtils.AngleToRadians(lashing.HorizontalAngle));
                double alternativeCs = lashing.MaxSecuringLoad / AlternativeCapacityDivisor;

                AddAdvancedContributions(
                    lashing,
                    advancedFactor,
                    advancedCs,
                    leverArm,
                    ref advancedForward,
                    ref advancedAft,
                    ref advancedPort,
                    ref advancedStarboard,
                    ref advancedTipPort,
                    ref advancedTipStarboard);

                AddAlternativeSlidingContributions(
                    lashing,
                    alternativeFx,
                    alternativeFy,
                    alternativeCs,
                    ref alternativeForward,
                    ref alternativeAft,
                    ref alternativePort,
                    ref alternativeStarboard);

                // An excluded lashing still adds sliding capacity; only its alternative tipping
                // contribution is skipped.
                bool excludedFromTipping = IsExcludedFromAlternativeTipping(lashing.VerticalAngle, lashing.HorizontalAngle);
                if (excludedFromTipping)
                {
                    excludedLashings.Add(lashing.Number);
                }

                // Flagged only when the lashing is kept, its horizontal angle is over 45 and its
                // lever arm is positive.
                bool highBetaIncluded = IsHighBetaAlternativeTippingIncluded(excludedFromTipping, lashing.HorizontalAngle, leverArm);
                if (highBetaIncluded)
                {
                    highBetaLashings.Add(lashing.Number);
                }

                if (!excludedFromTipping)
                {
                    AddAlternativeTippingContribution(lashing, alternativeCs, leverArm, ref alternativeTipPort, ref alternativeTipStarboard);
                }

                // One row per lashing, in input order, records the intermediate values for both
                // methods.
                calculationRows.Add(CreateCalculationRow(
                    lashing,
                    adjustedAngle,
                    leverArm,
                    advancedFactor,
                    advancedCs,
                    alternativeFx,
                    alternativeFy,
                    alternativeCs,
                    excludedFromTipping,
                    highBetaIncluded));
            }

            bool isAdvanced = input.SelectedCalculationMethod == LashingCalculationMethod.Advanced;
            // Friction on the full weight is the same for port and starboard; only the lashing sum
            // differs by side and by method.
            double transverseCapacityPort = (forces.WeightForce * input.Friction) + (isAdvanced ? advancedPort : alternativePort);
            double transverseCapacityStarboard = (forces.WeightForce * input.Friction) + (isAdvanced ? advancedStarboard : alternativeStarboard);
            // Longitudinal friction uses the weight reduced by mass times the selected vertical
            // acceleration. Example: mass 20, weight 196.2 and vertical acceleration 2 give 156.2,
            // and friction 0.3 adds 46.86 to both forward and aft.
            double longitudinalGoverningFactor = forces.WeightForce - (input.CargoMass * verticalAcceleration);
            double longitudinalCapacityForward = (input.Friction * longitudinalGoverningFactor) + (isAdvanced ? advancedForward : alternativeForward);
            double longitudinalCapacityAft = (input.Friction * longitudinalGoverningFactor) + (isAdvanced ? advancedAft : alternativeAft);
            // Tipping capacity is stability lever arm times weight plus the tipping sum, with the
            // alternative sum scaled by 0.9 first. Example: lever arm 1, weight 196.2 and an
            // alternative sum of 100 give 286.2.
            double tippingCapacityPort = (input.StabilityLeverArm * forces.WeightForce) + (isAdvanced ? advancedTipPort : AlternativeTippingReduction * alternativeTipPort);
            double tippingCapacityStarboard = (input.StabilityLeverArm * forces.WeightForce) + (isAdvanced ? advancedTipStarboard : AlternativeTippingReduction * alternativeTipStarboard);

            return new LashingAggregation
            {
                CalculationRows = calculationRows,
                CapacityBreakdowns = CreateCapacityBreakdowns(
                    advancedForward,
                    advancedAft,
                    advancedPort,
                    advancedStarboard,
                    advancedTipPort,
                    advancedTipStarboard,
                    alternativeForward,
                    alternativeAft,
                    alternativePort,
                    alternativeStarboard,
                    alternativeTipPort,
                    alternativeTipStarboard),
                ExcludedLashings = excludedLashings,
                HighBetaLashings = highBetaLashings,
                TransverseCapacityPort = transverseCapacityPort,
                TransverseCapacityStarboard = transverseCapacityStarboard,
                LongitudinalCapacityForward = longitudinalCapacityForward,
                LongitudinalCapacityAft = longitudinalCapacityAft,
                TippingCapacityPort = tippingCapacityPort,
                TippingCapacityStarboard = tippingCapacityStarboard
            };
        }

        /// <summary>
        /// Copies the computed values and sets a status for each capacity. Port and starboard are
        /// both checked against the same transverse force or tipping moment, and forward and aft
        /// against the same longitudinal force.
        /// </summary>
        private LashingSnapshot CreateSnapshot(
            LashingReportInput input,
            IReadOnlyList<string> messages,
            AccelerationCalculation acceleration,
            ForceCalculation forces,
            LashingAggregation lashing)
        {
            // If the selected method value has no configured label, the text shown is the Advanced
            // enum name, whichever method was chosen. The excluded-lashing summary is filled for
            // every method, although the matching message is added only for non-Advanced methods.
            return new LashingSnapshot
            {
                Messages = messages,
                SelectedCalculationMethodLabel = GetChoiceLabel(_referenceData.CalculationMethods, (int)input.SelectedCalculationMethod, LashingCalculationMethod.Advanced.ToString()),
                SpeedLengthCorrection = acceleration.SpeedLengthCorrection,
                BeamOverGm = acceleration.BeamOverGm,
                TransverseAcceleration = acceleration.TransverseAcceleration,
                VerticalAcceleration = acceleration.VerticalAcceleration,
                LongitudinalAcceleration = acceleration.LongitudinalAcceleration,
                TransverseForce = forces.TransverseForce,
                LongitudinalForce = forces.LongitudinalForce,
                TippingMoment = forces.TippingMoment,
                TransverseCapacityPort = lashing.TransverseCapacityPort,
                TransverseCapacityPortStatus = GetStatus(forces.TransverseForce, lashing.TransverseCapacityPort),
                TransverseCapacityStarboard = lashing.TransverseCapacityStarboard,
                TransverseCapacityStarboardStatus = GetStatus(forces.TransverseForce, lashing.TransverseCapacityStarboard),
                LongitudinalCapacityForward = lashing.LongitudinalCapacityForward,
                LongitudinalCapacityForwardStatus = GetStatus(forces.LongitudinalForce, lashing.LongitudinalCapacityForward),
                LongitudinalCapacityAft = lashing.LongitudinalCapacityAft,
                LongitudinalCapacityAftStatus = GetStatus(forces.LongitudinalForce, lashing.LongitudinalCapacityAft),
                TippingCapacityPort = lashing.TippingCapacityPort,
                TippingCapacityPortStatus = GetStatus(forces.TippingMoment, lashing.TippingCapacityPort),
                TippingCapacityStarboard = lashing.TippingCapacityStarboard,
                TippingCapacityStarboardStatus = GetStatus(forces.TippingMoment, lashing.TippingCapacityStarboard),
                ExcludedLashingSummary = lashing.ExcludedLashings.Count > 0 ? string.Join(" ", lashing.ExcludedLashings) : string.Empty,
                AccelerationRows = acceleration.TransverseRows,
                VerticalAccelerationRows = acceleration.VerticalRows,
                CalculationRows = lashing.CalculationRows,
                CapacityBreakdowns = lashing.CapacityBreakdowns
            };
        }

        /// <summary>
        /// A linear scan for the lowest and highest vertical angle. An empty list returns a summary
        /// with both values left at 0. Horizontal angles are not considered.
        /// </summary>
        private static AngleSummary CalculateAngleSummary(IReadOnlyList<LashingInputData> lashings)
        {
            if (lashings.Count == 0)
            {
                return new AngleSummary();
            }

            double minimumAngle = lashings[0].VerticalAngle;
            double maximumAngle = minimumAngle;
            for (int index = 1; index < lashings.Count; index++)
            {
                double verticalAngle = lashings[index].VerticalAngle;
                if (verticalAngle < minimumAngle)
                {
                    minimumAngle = verticalAngle;
                }

                if (verticalAngle > maximumAngle)
                {
                    maximumAngle = verticalAngle;
                }
            }

            return new AngleSummary
            {
                MinimumAngle = minimumAngle,
                MaximumAngle = maximumAngle
            };
        }

        /// <summary>
        /// Both bounds are exclusive, so -30 and 90 themselves pass without a warning.
        /// </summary>
        private static void AddAngleWarnings(double minimumAngle, double maximumAngle, ICollection<string> messages)
        {
            if (minimumAngle < -30 || maximumAngle > 90)
            {
                messages.Add("Warning: securing angle is outside the workbook range [-30, 90].");
            }
        }

        /// <summary>
        /// Both messages are skipped for Advanced, whose tipping sums ignore the exclusion; lashing
        /// numbers are joined with spaces in input order.
        /// </summary>
        private static void AddTippingMessages(LashingCalculationMethod calculationMethod, LashingAggregation lashing, ICollection<string> messages)
        {
            if (calculationMethod != LashingCalculationMethod.Advanced && lashing.ExcludedLashings.Count > 0)
            {
                messages.Add("Note: lashings excluded from tipping: " + string.Join(" ", lashing.ExcludedLashings));
            }

            if (calculationMethod != LashingCalculationMethod.Advanced && lashing.HighBetaLashings.Count > 0)
            {
                messages.Add("Warning: tipping capacity includes lashings with beta > 45 deg: " + string.Join(" ", lashing.HighBetaLashings));
            }
        }

        /// <summary>
        /// The Lpp checks are exclusive branches: above 200 adds a note, above 0 and below 30 adds
        /// a warning, and 30 up to 50 adds a note. Lpp of 0 or below, and 50 to 200, add nothing.
        /// Example: Lpp 40, B/GM 6 and speed 25 give three notes.
        /// </summary>
        private static List<string> BuildMessages(double lpp, double beam, double speed, double gm)
        {
            List<string> messages = new List<string>();
            double beamOverGm = gm > 0 && beam > 0 ? beam / gm : 0;

            if (lpp > 200)
            {
                messages.Add("Note: Lpp > 200. Accelerations are extrapolated outside the Annex 13 range.");
            }
            else if (lpp > 0 && lpp < 30)
            {
                messages.Add("Warning: Lpp < 30. The Lashcon IMO method is not applicable.");
            }
            else if (lpp >= 30 && lpp < 50)
            {
                messages.Add("Note: Lpp < 50. Accelerations are extrapolated outside the Annex 13 range.");
            }

            // B/GM messages need both beam and GM to be positive; a B/GM of 7 or above adds
            // nothing.
            if (gm > 0 && beam > 0)
            {
                if (beamOverGm < 4)
                {
                    messages.Add("Warning! B/GM < 4. Transverse accelerations are not calculated.");
                }
                else if (beamOverGm < 7)
                {
                    messages.Add("Note! B/GM < 7 Accelerations are extrapolated outside the range given in Annex 13.");
                }
            }

            if (speed > 24)
            {
                messages.Add("Note: speed > 24 kn. Accelerations are extrapolated outside the Annex 13 range.");
            }

            return messages;
        }

        /// <summary>
        /// Returns 0 below Lpp 30, which zeroes every acceleration; Lpp of exactly 30 is computed.
        /// Example: Lpp 100 and speed 15 give ((3 / 10) + (28 / 100)) / 0.58 = 1.0.
        /// </summary>
        private static double CalculateSpeedLengthCorrection(double lpp, double speed)
        {
            if (lpp < 30)
            {
                return 0;
            }

            return (((0.2 * speed) / Math.Sqrt(lpp)) + ((34 - (600 / lpp)) / lpp)) / 0.58;
        }

        /// <summary>
        /// An out-of-range index gives 0, B/GM below 4 gives 0, and B/GM of 13 or above gives 1. An
        /// integer B/GM in between uses that anchor directly. Otherwise, the fraction above the
        /// floor goes to MathUtils.Interpolate together with the two neighbouring anchors. Example:
        /// B/GM 7.4 passes Anchor(7), Anchor(8) and 0.4, while B/GM 8.0 returns Anchor(8).
        /// </summary>
        private double CalculatePositionCorrection(int positionIndex, double beamOverGm)
        {
            if (positionIndex < 0 || positionIndex >= _referenceData.PositionCorrections.Count)
            {
                return 0;
            }

            if (beamOverGm < 4)
            {
                return 0;
            }

            if (beamOverGm >= 13)
            {
                return 1;
            }

            PositionCorrectionDefinition correction = _referenceData.PositionCorrections[positionIndex];
            int lowerBound = (int)Math.Floor(beamOverGm);
            int upperBound = (int)Math.Ceiling(beamOverGm);

            if (lowerBound == upperBound)
            {
                return correction.Anchor(lowerBound);
            }

            double ratio = beamOverGm - lowerBound;
            return MathUtils.Interpolate(correction.Anchor(lowerBound), correction.Anchor(upperBound), ratio);
        }

        /// <summary>
        /// Each lashing counts in one Advanced direction only, and a lashing with both a transverse
        /// and a longitudinal direction goes to its transverse side. Port and starboard also add
        /// capacity times lever arm to tipping. Forward and aft add no tipping, and None adds
        /// nothing.
        /// </summary>
        private static void AddAdvancedContributions(
            LashingInputData lashing,
            double advancedFactor,
            double advancedCs,
            double leverArm,
            ref double advancedForward,
            ref double advancedAft,
            ref double advancedPort,
            ref double advancedStarboard,
            ref double advancedTipPort,
            ref double advancedTipStarboard)
        {
            switch (ResolveAdvancedDirection(lashing.TransverseDirection, lashing.LongitudinalDirection))
            {
                case LashingAdvancedDirection.Port:
                    advancedPort += advancedFactor * advancedCs;
                    advancedTipPort += advancedCs * leverArm;
                    break;
                case LashingAdvancedDirection.Starboard:
                    advancedStarboard += advancedFactor * advancedCs;
                    advancedTipStarboard += advancedCs * leverArm;
                    break;
                case LashingAdvancedDirection.Forward:
                    advancedForward += advancedFactor * advancedCs;
                    break;
                case LashingAdvancedDirection.Aft:
                    advancedAft += advancedFactor * advancedCs;
                    break;
            }
        }

        /// <summary>
        /// Unlike Advanced, a lashing with both directions set adds to one longitudinal sum and one
        /// transverse sum. Example: capacity 74.07 with Fx 0.5 adds about 37.04 forward.
        /// </summary>
        private static void AddAlternativeSlidingContributions(
            LashingInputData lashing,
            double alternativeFx,
            double alternativeFy,
            double alternativeCs,
            ref double alternativeForward,
            ref double alternativeAft,
            ref double alternativePort,
            ref double alternativeStarboard)
        {
            if (lashing.LongitudinalDirection == LashingLongitudinalDirection.Forward)
            {
                alternativeForward += alternativeCs * alternativeFx;
            }
            else if (lashing.LongitudinalDirection == LashingLongitudinalDirection.Aft)
            {
                alternativeAft += alternativeCs * alternativeFx;
            }

            if (lashing.TransverseDirection == LashingTransverseDirection.Port)
            {
                alternativePort += alternativeCs * alternativeFy;
            }
            else if (lashing.TransverseDirection == LashingTransverseDirection.Starboard)
            {
                alternativeStarboard += alternativeCs * alternativeFy;
            }
        }

        /// <summary>
        /// Only port and starboard lashings add tipping; the 0.9 scaling is applied later, not
        /// here.
        /// </summary>
        private static void AddAlternativeTippingContribution(
            LashingInputData lashing,
            double alternativeCs,
            double leverArm,
            ref double alternativeTipPort,
            ref double alternativeTipStarboard)
        {
            if (lashing.TransverseDirection == LashingTransverseDirection.Port)
            {
                alternativeTipPort += alternativeCs * leverArm;
            }
            else if (lashing.TransverseDirection == LashingTransverseDirection.Starboard)
            {
                alternativeTipStarboard += alternativeCs * leverArm;
            }
        }

        private static bool IsExcludedFromAlternativeTipping(double verticalAngle, double horizontalAngle)
        {
            return verticalAngle < TippingExclusionVerticalLimit && horizontalAngle > TippingExclusionHorizontalLimit;
        }

        /// <summary>
        /// Takes the exclusion result, so an excluded lashing is never also flagged as high beta.
        /// </summary>
        private static bool IsHighBetaAlternativeTippingIncluded(bool excludedFromTipping, double horizontalAngle, double leverArm)
        {
            return !excludedFromTipping && horizontalAngle > TippingExclusionHorizontalLimit && leverArm > 0;
        }

        /// <summary>
        /// Direction labels come from the configured choices, with "-" when a value has no label;
        /// the two flags become Yes or No text.
        /// </summary>
        private LashingCalculationRow CreateCalculationRow(
            LashingInputData lashing,
            double adjustedAngle,
            double leverArm,
            double advancedFactor,
            double advancedCs,
            double alternativeFx,
            double alternativeFy,
            double alternativeCs,
            bool excludedFromTipping,
            bool highBetaIncluded)
        {
            return new LashingCalculationRow
            {
                Number = lashing.Number,
                MaxSecuringLoad = lashing.MaxSecuringLoad,
                VerticalAngle = lashing.VerticalAngle,
                HorizontalAngle = lashing.HorizontalAngle,
                HorizontalDistance = lashing.HorizontalDistance,
                AdjustedAngle = adjustedAngle,
                LeverArm = leverArm,
                TransverseDirection = GetChoiceLabel(_referenceData.TransverseDirections, (int)lashing.TransverseDirection, "-"),
                LongitudinalDirection = GetChoiceLabel(_referenceData.LongitudinalDirections, (int)lashing.LongitudinalDirection, "-"),
                AdvancedFactor = advancedFactor,
                AdvancedCs = advancedCs,
                AlternativeFx = alternativeFx,
                AlternativeFy = alternativeFy,
                AlternativeCs = alternativeCs,
                ExcludedFromTipping = excludedFromTipping ? "Yes" : "No",
                HighBeta = highBetaIncluded ? "Yes" : "No"
            };
        }

        /// <summary>
        /// Six rows in fixed order: forward, aft, port, starboard, port tipping and starboard
        /// tipping. Alternative tipping is scaled by 0.9 to match the capacities.
        /// </summary>
        private static IReadOnlyList<CapacityBreakdownRow> CreateCapacityBreakdowns(
            double advancedForward,
            double advancedAft,
            double advancedPort,
            double advancedStarboard,
            double advancedTipPort,
            double advancedTipStarboard,
            double alternativeForward,
            double alternativeAft,
            double alternativePort,
            double alternativeStarboard,
            double alternativeTipPort,
            double alternativeTipStarboard)
        {
            return new[]
            {
                CreateCapacityBreakdown("Forward sliding contribution", advancedForward, alternativeForward),
                CreateCapacityBreakdown("Aft sliding contribution", advancedAft, alternativeAft),
                CreateCapacityBreakdown("Port transverse contribution", advancedPort, alternativePort),
                CreateCapacityBreakdown("Starboard transverse contribution", advancedStarboard, alternativeStarboard),
                CreateCapacityBreakdown("Port tipping contribution", advancedTipPort, AlternativeTippingReduction * alternativeTipPort),
                CreateCapacityBreakdown("Starboard tipping contribution", advancedTipStarboard, AlternativeTippingReduction * alternativeTipStarboard)
            };
        }

        private static CapacityBreakdownRow CreateCapacityBreakdown(string label, double advanced, double alternative)
        {
            return new CapacityBreakdownRow
            {
                Label = label,
                Advanced = advanced,
                Alternative = alternative
            };
        }

        /// <summary>
        /// Equal values count as OK.
        /// </summary>
        private static string GetStatus(double required, double actual)
        {
            return actual >= required ? "OK" : "Not OK";
        }

        /// <summary>
        /// The transverse direction is checked first, so it wins over any longitudinal direction.
        /// </summary>
        private static LashingAdvancedDirection ResolveAdvancedDirection(LashingTransverseDirection transverseDirection, LashingLongitudinalDirection longitudinalDirection)
        {
            if (transverseDirection == LashingTransverseDirection.Port)
            {
                return LashingAdvancedDirection.Port;
            }

            if (transverseDirection == LashingTransverseDirection.Starboard)
            {
                return LashingAdvancedDirection.Starboard;
            }

            switch (longitudinalDirection)
            {
                case LashingLongitudinalDirection.Forward:
                    return LashingAdvancedDirection.Forward;
                case LashingLongitudinalDirection.Aft:
                    return LashingAdvancedDirection.Aft;
                default:
                    return LashingAdvancedDirection.None;
            }
        }

        /// <summary>
        /// The first matching value wins; later duplicates are ignored.
        /// </summary>
        private static string GetChoiceLabel(IReadOnlyList<LashingChoice> choices, int value, string fallback)
        {
            for (int index = 0; index < choices.Count; index++)
            {
                if (choices[index].Value == value)
                {
                    return choices[index].Label;
                }
            }

            return fallback;
        }

        /// <summary>
        /// A horizontal angle of 0 returns the vertical angle unchanged. For a positive vertical
        /// angle, the result grows toward 90 as the horizontal angle rises from 0 toward 90.
        /// </summary>
        private static double CalculateAdjustedAngle(double verticalAngle, double horizontalAngle)
        {
            double tangent = Math.Tan(MathUtils.AngleToRadians(verticalAngle));
            double cosine = Math.Cos(MathUtils.AngleToRadians(horizontalAngle));
            return MathUtils.RadiansToAngle(Math.Atan(tangent / cosine));
        }

        /// <summary>
        /// Same threshold as the B/GM &lt; 4 message and the zero band of the position correction.
        /// </summary>
        private static bool IsNotValidGm(double beamOverGm)
        {
            return beamOverGm < 4;
        }

        /// <summary>
        /// Returns the position of the first matching choice, or 0 when nothing matches or the list
        /// is empty.
        /// </summary>
        private static int GetSelectedIndex(IReadOnlyList<LashingChoice> choices, int selectedValue)
        {
            for (int index = 0; index < choices.Count; index++)
            {
                if (choices[index].Value == selectedValue)
                {
                    return index;
                }
            }

            return 0;
        }

        /// <summary>
        /// Carries the speed-length correction, B/GM, the selected accelerations and the full
        /// tables on to the force calculation and the snapshot.
        /// </summary>
        private sealed class AccelerationCalculation
        {
            public double SpeedLengthCorrection { get; set; }
            public double BeamOverGm { get; set; }
            public double TransverseAcceleration { get; set; }
            public double VerticalAcceleration { get; set; }
            public double LongitudinalAcceleration { get; set; }
            public IReadOnlyList<AccelerationTableRow> TransverseRows { get; set; } = Array.Empty<AccelerationTableRow>();
            public IReadOnlyList<AccelerationTableRow> VerticalRows { get; set; } = Array.Empty<AccelerationTableRow>();
        }

        /// <summary>
        /// Weight, the inertia force plus external forces, and the tipping moment, shared by the
        /// lashing sums and the snapshot.
        /// </summary>
        private sealed class ForceCalculation
        {
            public double WeightForce { get; set; }
            public double TransverseForce { get; set; }
            public double LongitudinalForce { get; set; }
            public double TippingMoment { get; set; }
        }

        /// <summary>
        /// Both values stay 0 when there are no lashings.
        /// </summary>
        private sealed class AngleSummary
        {
            public double MinimumAngle { get; set; }
            public double MaximumAngle { get; set; }
        }

        /// <summary>
        /// Per-lashing rows, breakdowns for both methods, flagged lashing numbers and the
        /// capacities chosen by the selected method.
        /// </summary>
        private sealed class LashingAggregation
        {
            public IReadOnlyList<LashingCalculationRow> CalculationRows { get; set; } = Array.Empty<LashingCalculationRow>();
            public IReadOnlyList<CapacityBreakdownRow> CapacityBreakdowns { get; set; } = Array.Empty<CapacityBreakdownRow>();
            public IReadOnlyList<int> ExcludedLashings { get; set; } = Array.Empty<int>();
            public IReadOnlyList<int> HighBetaLashings { get; set; } = Array.Empty<int>();
            public double TransverseCapacityPort { get; set; }
            public double TransverseCapacityStarboard { get; set; }
            public double LongitudinalCapacityForward { get; set; }
            public double LongitudinalCapacityAft { get; set; }
            public double TippingCapacityPort { get; set; }
            public double TippingCapacityStarboard { get; set; }
        }
    }

    public static class LashingReportCalculatorFactory
    {
        public static Abstraction.ILashingReportCalculator Create(LashingReportConfig configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            return new LashingReportCalculator(CreateReferenceData(configuration));
        }

        /// <summary>
        /// Materialises each configured list and acceleration row into a new array when the
        /// reference data is built. Position corrections are wrapped in
        /// PositionCorrectionDefinition objects in configured order, and that order must match the
        /// vertical positions.
        /// </summary>
        public static LashingReportReferenceData CreateReferenceData(LashingReportConfig configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            return new LashingReportReferenceData
            {
                CalculationMethods = CreateChoices(configuration.CalculationMethods),
                VerticalPositions = CreateChoices(configuration.VerticalPositions),
                LongitudinalPositions = CreateChoices(configuration.LongitudinalPositions),
                TransverseDirections = CreateChoices(configuration.TransverseDirections),
                LongitudinalDirections = CreateChoices(configuration.LongitudinalDirections),
                BaseTransverseAccelerations = configuration.BaseTransverseAccelerations.Select(row => (IReadOnlyList<double>)row.ToArray()).ToArray(),
                BaseLongitudinalAccelerations = configuration.BaseLongitudinalAccelerations.ToArray(),
                BaseVerticalAccelerations = configuration.BaseVerticalAccelerations.ToArray(),
                PositionCorrections = configuration.PositionCorrections.Select(correction => new PositionCorrectionDefinition(correction.Factor, correction.Exponent, correction.Anchors)).ToArray()
            };
        }

        /// <summary>
        /// Keeps the configured order, which GetSelectedIndex relies on to map a selection to a
        /// table index.
        /// </summary>
        private static IReadOnlyList<LashingChoice> CreateChoices(IEnumerable<LashingChoiceConfig> choices)
        {
            return choices.Select(choice => new LashingChoice(choice.Value, choice.Label)).ToArray();
        }
    }
}
