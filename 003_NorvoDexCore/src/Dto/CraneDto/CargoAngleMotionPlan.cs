/*
 * Immutable result of planning a cargo angle change, built only through three factories: Failed
 * carries a message with no motions and zeroed numbers, NoChange reports success with no motions
 * and a zero delta, and Ready carries the motions with an empty message. Callers should check
 * Success before reading Motions, because an empty Motions list can mean either failure or no
 * change.
 */
namespace NorvoDex.Core.Dto.CraneDto;

public sealed class CargoAngleMotionPlan
{
    /// <summary>
    /// Private so every instance goes through one of the factories below, which keeps Success,
    /// Message and Motions consistent with each other.
    /// </summary>
    private CargoAngleMotionPlan(
        bool success,
        string message,
        IReadOnlyList<ObjectMotion> motions,
        int riggingPartCount,
        double targetAngleDeg,
        double deltaAngleDeg)
    {
        Success = success;
        Message = message;
        Motions = motions;
        RiggingPartCount = riggingPartCount;
        TargetAngleDeg = targetAngleDeg;
        DeltaAngleDeg = deltaAngleDeg;
    }

    public bool Success { get; }

    public string Message { get; }

    public IReadOnlyList<ObjectMotion> Motions { get; }

    public int RiggingPartCount { get; }

    public double TargetAngleDeg { get; }

    public double DeltaAngleDeg { get; }

    public static CargoAngleMotionPlan Failed(string message)
    {
        return new CargoAngleMotionPlan(
            false,
            message,
            Array.Empty<ObjectMotion>(),
            0,
            0d,
            0d);
    }

    public static CargoAngleMotionPlan NoChange(
        string message,
        int riggingPartCount,
        double targetAngleDeg)
    {
        return new CargoAngleMotionPlan(
            true,
            message,
            Array.Empty<ObjectMotion>(),
            riggingPartCount,
            targetAngleDeg,
            0d);
    }

    public static CargoAngleMotionPlan Ready(
        IReadOnlyList<ObjectMotion> motions,
        int riggingPartCount,
        double targetAngleDeg,
        double deltaAngleDeg)
    {
        return new CargoAngleMotionPlan(
            true,
            string.Empty,
            motions,
            riggingPartCount,
            targetAngleDeg,
            deltaAngleDeg);
    }
}
