using MathNet.Numerics.Interpolation;
using MathNet.Numerics.RootFinding;

namespace NorvoDex.Core.Service.Hydrostatic;

/// <summary>
/// Spline-based interpolation for GZ curves and crosscurves,
/// providing C2 continuity for ship stability calculations.
/// </summary>
public class GzCurveInterpolator
{
    /// <summary>
    /// The spline is built once in the constructor, so the curve is fixed for the lifetime of this
    /// instance.
    /// </summary>
    private CubicSpline _spline;
    private double[] _angles;
    private double[] _gz;
    
    /// <summary>
    /// Initialize with GZ curve data points using cubic spline interpolation.
    /// </summary>
    /// <param name="angles">Array of heel angles in degrees</param>
    /// <param name="gz">Array of GZ righting arm values</param>
    /// <exception cref="ArgumentException">Thrown when fewer than 3 points are provided</exception>
    public GzCurveInterpolator(double[] angles, double[] gz)
    {
        if (angles == null || gz == null)
            throw new ArgumentNullException("Arrays dürfen nicht null sein.");
        if (angles.Length != gz.Length)
            throw new ArgumentException("Angles und GZ müssen die gleiche Länge haben.");
        if (angles.Length < 3)
            throw new ArgumentException("Mindestens 3 Punkte für Cubic Spline erforderlich.");

        // The arrays are kept by reference; FindIntersectionWithYValue scans the original sample
        // points, so they must stay sorted by angle and must not change after construction.
        _angles = angles;
        _gz = gz;
        
        // Natural cubic spline with C2 continuity (continuous second derivatives)
        _spline = CubicSpline.InterpolateNatural(angles, gz);
    }

    /// <summary>
    /// Get interpolated GZ value at a specific angle.
    /// </summary>
    /// <param name="angle">Heel angle in degrees</param>
    /// <returns>Interpolated GZ value in meters</returns>
    public double GetGZ(double angle)
    {
        return _spline.Interpolate(angle);
    }

    /// <summary>
    /// Find the maximum GZ value and its angle within a heel angle range.
    /// Uses fine-grained sampling with 1000 steps.
    /// </summary>
    /// <param name="angleMin">Minimum angle to search</param>
    /// <param name="angleMax">Maximum angle to search</param>
    /// <returns>Tuple of (maxGZ, angleAtMaxGZ) where angleAtMaxGZ is in degrees</returns>
    public (double maxGZ, double angleAtMaxGZ) FindMaximum(double angleMin, double angleMax)
    {
        // Starting at double.MinValue ensures the first sample always becomes the maximum, even
        // when every GZ value is negative.
        double maxGZ = double.MinValue;
        double angleAtMax = angleMin;
        
        // Fine-grained sampling (1000 steps) to find maximum
        int steps = 1000;
        for (int i = 0; i <= steps; i++)
        {
            // With steps = 1000 over 0..60 degrees the step is 0.06 degrees, so the returned angle
            // is accurate to about that spacing and not to the exact spline peak.
            double angle = angleMin + (angleMax - angleMin) * i / steps;
            double gz = _spline.Interpolate(angle);
            
            if (gz > maxGZ)
            {
                maxGZ = gz;
                angleAtMax = angle;
            }
        }
        
        return (maxGZ, angleAtMax);
    }

    /// <summary>
    /// Calculate the area under the GZ curve between two angles by integrating the spline.
    /// </summary>
    /// <param name="angleMin">Lower bound in degrees</param>
    /// <param name="angleMax">Upper bound in degrees</param>
    /// <returns>Area under the curve in m·degree</returns>
    public double CalculateArea(double angleMin, double angleMax)
    {
        // The spline is integrated over degrees, so the result is in m·degree; callers multiply by
        // pi/180 to get m·rad.
        return _spline.Integrate(angleMin, angleMax);
    }
    
    /// <summary>
    /// Find where the GZ curve crosses a specific Y value (crossing detection).
    /// </summary>
    /// <param name="yvalue">Target GZ value</param>
    /// <returns>List of angles (degrees) where the curve crosses yvalue</returns>
    public List<double> FindIntersectionWithYValue(double yvalue)
    {
        List<double> result = new List<double>();
        
        // Only intervals between tabulated angles are searched; a target value that is crossed
        // twice within one interval shows no sign change there and is missed.
        for (int i = 0; i < _angles.Length - 1; i++)
        {
            double angle1 = _angles[i];
            double angle2 = _angles[i + 1];
            
            double gz1 = _spline.Interpolate(angle1) - yvalue;
            double gz2 = _spline.Interpolate(angle2) - yvalue;
            
            // Check for sign change (indicates crossing)
            if (Math.Abs(gz1) < 1e-14)
            {
                // Close to zero - treat as root
                if (!result.Contains(angle1))
                    result.Add(angle1);
            }
            else if (Math.Sign(gz1) != Math.Sign(gz2))
            {
                // Sign change detected - use root finding to refine
                double root = Brent.FindRoot(
                    t => _spline.Interpolate(t) - yvalue, // Function to solve
                    angle1, // Lower bracket
                    angle2, // Upper bracket
                    1e-10, // High precision
                    100 // Sufficient iterations
                );
                
                // Roots come out in ascending angle order because the intervals are scanned left
                // to right; callers depend on this when they take the first and second crossing.
                result.Add(root);
            }
        }
        
        return result;
    }
}
