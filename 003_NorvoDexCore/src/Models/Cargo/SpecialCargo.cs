/*
 * Extends Mass with cargo-specific fields: a reference, stackable and deck option strings, and
 * ports of loading and destination. Each setter goes through SetProperty, and CargoFilter matches
 * these values against its selection lists.
 */
using NorvoDex.Core.Models.Journey;

namespace NorvoDex.Core.Models.Cargo;

public class SpecialCargo : Mass
{
    private string _reference;
    private string _stackable;
    private string _deckOption;
    private Port _portOfLoading;
    private Port _portOfDestination;

    public string Reference
    {
        get => _reference;
        set => SetProperty(ref _reference, value);
    }

    public string Stackable
    {
        get => _stackable;
        set => SetProperty(ref _stackable, value);
    }

    public string DeckOption
    {
        get => _deckOption;
        set => SetProperty(ref _deckOption, value);
    }

    /// <summary>
    /// Of each port, only its Name is read by CargoFilter and SpecialCargoGroup.
    /// </summary>
    public Port PortOfLoading
    {
        get => _portOfLoading;
        set => SetProperty(ref _portOfLoading, value);
    }

    public Port PortOfDestination
    {
        get => _portOfDestination;
        set => SetProperty(ref _portOfDestination, value);
    }
}
