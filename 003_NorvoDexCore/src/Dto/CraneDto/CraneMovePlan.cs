/*
 * Mutable outcome of a crane move: motions, a message, and the ids, angles and overloads of the
 * primary and partner cranes.
 */
namespace NorvoDex.Core.Dto.CraneDto;

public sealed class CraneMovePlan
{
    public static CraneMovePlan None(string message = "") => new() { Message = message };

    public IReadOnlyList<ObjectMotion> Motions { get; set; } = Array.Empty<ObjectMotion>();
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// None keeps the empty default list, so its HasMotion is false.
    /// </summary>
    public bool HasMotion => Motions.Count > 0;

    public int PrimaryCraneId { get; set; }
    public CraneAngles? PrimaryAngles { get; set; }

    public int PartnerCraneId { get; set; }
    public CraneAngles? PartnerAngles { get; set; }

    public CraneOverload? PrimaryOverload { get; set; }
    public CraneOverload? PartnerOverload { get; set; }
}
