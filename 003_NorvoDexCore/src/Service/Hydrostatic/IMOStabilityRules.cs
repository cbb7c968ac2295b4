namespace NorvoDex.Core.Service.Hydrostatic;

/// <summary>
/// IMO stability criteria validation.
/// </summary>
/// <remarks>
/// Thresholds:
/// - Area GZ(0-30°): ≥ 0.055 m·rad
/// - Area GZ(0-40°): ≥ 0.090 m·rad
/// - Area GZ(0-40°) - Area GZ(0-30°): ≥ 0.030 m·rad
/// - GZ(30°): ≥ 0.20 m
/// - Max GZ angle: ≥ 25° (angle where maximum GZ occurs)
/// - Intact GM: ≥ 0.15 m
/// - Weather criterion: Area B / Area A ≥ 1
/// </remarks>
class IMOStabilityRules
{
    /// <summary>
    /// These thresholds are public mutable statics, so any change to them affects every later
    /// check.
    /// </summary>
    public static double MINGZArea40 = 0.09;
    public static double MINGZArea30 = 0.055;
    public static double MinIntactGM = 0.15;
    public static double MINGZArea30_40 = 0.03;
    public static double GZmin30 = 0.2;
    public static double MaxRightingArmAngleMin = 25;
    public static double B_DIVIDE_A_MIN = 1;

    /// <summary>
    /// The first argument is in radians and is compared with 30 degrees expressed as a radian
    /// value.
    /// </summary>
    public static double calculateGZmin30(double maxGZRadians, double maxGZ, double gz30)
    {
        if (maxGZRadians > 30.0 / 180.0 * Math.PI)
        {
            return maxGZ;
        }
        else
        {
            return gz30;
        }
    }

    /// <summary>
    /// Check if GZ area from 0° to 30° meets IMO minimum requirement.
    /// </summary>
    /// <param name="gzArea30">Area under GZ curve from 0 to 30 degrees (m·rad)</param>
    /// <returns>True if area meets IMO minimum of 0.055 m·rad</returns>
    public static bool checkGZArea30(double gzArea30)
    {
        // The areas passed in are in m·rad and are compared inclusively, so equal to the minimum
        // counts as passing.
        return gzArea30 >= MINGZArea30;
    }

    /// <summary>
    /// Check if GZ area from 0° to 40° meets IMO minimum requirement.
    /// </summary>
    /// <param name="gzArea40">Area under GZ curve from 0 to 40 degrees (m·rad)</param>
    /// <returns>True if area meets IMO minimum of 0.090 m·rad</returns>
    public static bool checkGZArea40(double gzArea40)
    {
        return gzArea40 >= MINGZArea40;
    }

    /// <summary>
    /// Check if GZ area from 30° to 40° (area 0-40° minus area 0-30°) meets requirement.
    /// </summary>
    /// <param name="gzArea30">Area under GZ curve from 0 to 30 degrees</param>
    /// <param name="gzArea40">Area under GZ curve from 0 to 40 degrees</param>
    /// <returns>True if difference meets IMO minimum of 0.030 m·rad</returns>
    public static bool checkGZArea30_40(double gzArea30, double gzArea40)
    {
        // The check recomputes the 30-40 area from the two totals instead of taking it as an
        // input.
        return gzArea40 - gzArea30 >= MINGZArea30_40;
    }

    /// <summary>
    /// Check if GZ at or above 30° meets minimum requirement.
    /// </summary>
    /// <param name="gzAbove30">Interpolated GZ value at 30 degrees heel</param>
    /// <returns>True if GZ meets IMO minimum of 0.2 m</returns>
    public static bool checkGZmin30(double gzAbove30)
    {
        return gzAbove30 >= GZmin30;
    }

    /// <summary>
    /// Check if maximum GZ occurs at angle meeting IMO minimum requirement.
    /// </summary>
    /// <param name="maxGZAngle">Angle (degrees) where maximum GZ occurs</param>
    /// <returns>True if angle is at least 25 degrees</returns>
    public static bool checkMaxRightingArm(double maxGZAngle)
    {
        // The angle is in degrees, taken from the sampled maximum over 0 to 60 degrees.
        return maxGZAngle >= MaxRightingArmAngleMin;
    }

    /// <summary>
    /// Check if intact GM meets IMO minimum requirement.
    /// </summary>
    /// <param name="gm">Metacentric height in meters</param>
    /// <returns>True if GM meets IMO minimum of 0.15 m</returns>
    public static bool checkIntact(double gm)
    {
        return gm >= MinIntactGM;
    }

    /// <summary>
    /// Check if heel angle under wind pressure is within limits.
    /// </summary>
    /// <param name="phi0">Heel angle (degrees) determined per IMO rules</param>
    /// <param name="maxPhi0">Maximum permissible heel angle</param>
    /// <returns>True if phi0 is within acceptable limits</returns>
    public static bool checkPhi0(double phi0, double maxPhi0)
    {
        // Both angles are in degrees; the maximum comes from getMaxPhi0.
        return phi0 <= maxPhi0;
    }

    /// <summary>
    /// Check wind area ratio (Area B / Area A) per IMO criteria.
    /// </summary>
    /// <param name="areaBDivideByAreaA">Ratio of area B to area A, should be >= 1.0</param>
    /// <returns>True if wind area ratio meets criteria</returns>
    public static bool checkWindArea(double areaBDivideByAreaA)
    {
        return areaBDivideByAreaA >= B_DIVIDE_A_MIN;
    }

    /// <summary>
    /// Check if GM corrected for free surface meets damage stability minimum.
    /// </summary>
    /// <param name="gm">Corrected GM value in meters</param>
    /// <param name="damstabMinGM">Minimum GM for damage stability</param>
    /// <returns>True if GM meets damage stability minimum</returns>
    public static bool checkDamstab(double gm, double damstabMinGM)
    {
        // This takes the free-surface corrected GM against the table minimum found at the mid
        // draft.
        return gm >= damstabMinGM;
    }
}
