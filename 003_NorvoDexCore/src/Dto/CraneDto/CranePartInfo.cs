/*
 * Links a scene object id to a crane and component type; CraneId defaults to -1.
 */
using NorvoDex.Core.Constants;

namespace NorvoDex.Core.Dto.CraneDto;

public sealed class CranePartInfo
{
    public int CraneId { get; set; } = -1;
    public Guid ObjectId { get; set; }
    public CraneComponentType ComponentType { get; set; }
}
