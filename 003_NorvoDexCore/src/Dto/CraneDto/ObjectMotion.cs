/*
 * Links a scene object id to the transform to apply to it.
 */
using System;
using Rhino.Geometry;

namespace NorvoDex.Core.Dto.CraneDto;

public readonly struct ObjectMotion
{
    public ObjectMotion(Guid objectId, Transform transform)
    {
        ObjectId = objectId;
        Transform = transform;
    }

    public Guid ObjectId { get; }
    public Transform Transform { get; }
}
