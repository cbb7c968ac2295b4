/*
 * An immutable value pairing a layer's Guid and name with a persistent-locking flag. Because it is
 * a struct, default(LayerLockState) has Guid.Empty, a null Name and false.
 */
namespace NorvoDex.Core.Dto.LayerDto;

public readonly struct LayerLockState
{
    public LayerLockState(Guid id, string name, bool persistentLocking)
    {
        Id = id;
        Name = name;
        PersistentLocking = persistentLocking;
    }

    public Guid Id { get; }
    public string Name { get; }
    public bool PersistentLocking { get; }
}
