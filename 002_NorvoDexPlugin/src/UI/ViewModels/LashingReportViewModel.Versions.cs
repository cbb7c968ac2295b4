using System;
using NorvoDex.Core.Dto.LashingDto;
using NorvoDex.Core.Models.Lashing;

namespace NorvoDex.Plugin.UI.ViewModels;

public sealed partial class LashingReportViewModel
{
    /// <summary>
    /// Writes the selected version's stored input back into the editable inputs, the reverse of
    /// CreateCalculationInput, and recalculates once afterwards. Vessel and cargo names are not
    /// part of a version and keep their values.
    /// </summary>
    private void ApplySelectedVersionToView()
    {
        var input = SelectedVersion?.Input;
        if (input == null)
            return;

        _isUpdating = true;
        try
        {
            // The enum values are the stored integer codes, so the cast gives back the choice
            // values that LashingCodeMapper read.
            SelectedCalculationMethod = (int)input.SelectedCalculationMethod;
            SelectedVerticalPosition = input.SelectedVerticalPosition;
            SelectedLongitudinalPosition = input.SelectedLongitudinalPosition;
            SetNumericInput(Lpp, input.Lpp);
            SetNumericInput(Beam, input.Beam);
            SetNumericInput(Speed, input.Speed);
            SetNumericInput(Gm, input.Gm);
            SetNumericInput(CargoMass, input.CargoMass);
            SetNumericInput(Friction, input.Friction);
            SetNumericInput(WindExposedAreaTransverse, input.WindExposedAreaTransverse);
            SetNumericInput(WindExposedAreaLongitudinal, input.WindExposedAreaLongitudinal);
            SetNumericInput(SeaExposedAreaTransverse, input.SeaExposedAreaTransverse);
            SetNumericInput(SeaExposedAreaLongitudinal, input.SeaExposedAreaLongitudinal);
            SetNumericInput(TippingLeverArm, input.TippingLeverArm);
            SetNumericInput(StabilityLeverArm, input.StabilityLeverArm);

            // Versions are saved in row order (MapLashings), so index i of the version is row i.
            var count = Math.Min(input.Lashings.Count, Lashings.Count);
            for (var index = 0; index < count; index++)
                ApplyVersionLashing(Lashings[index], input.Lashings[index]);

            ResetLashingInputsFromIndex(count);
        }
        finally
        {
            _isUpdating = false;
        }

        Recalculate();
    }

    private static void ApplyVersionLashing(LashingInputRowViewModel lashing, LashingInputData data)
    {
        SetNumericInput(lashing.MaxSecuringLoad, data.MaxSecuringLoad);
        SetNumericInput(lashing.VerticalAngle, data.VerticalAngle);
        SetNumericInput(lashing.HorizontalAngle, data.HorizontalAngle);
        SetNumericInput(lashing.HorizontalDistance, data.HorizontalDistance);
        lashing.TransverseDirectionCode = (int)data.TransverseDirection;
        lashing.LongitudinalDirectionCode = (int)data.LongitudinalDirection;
    }
}
