/*
 * Adds fluent setters for the special-cargo fields to the generic mass builder. Each method writes
 * one property on the cargo held in the inherited _mass and returns the same builder, so calls can
 * be chained.
 */
using NorvoDex.Core.Models.Journey;
using Newtonsoft.Json.Linq;

namespace NorvoDex.Core.Models.Cargo
{
    public class SpecialCargoBuilder : MassBuilder<SpecialCargoBuilder, SpecialCargo>
    {
        public SpecialCargoBuilder WithReference(string reference)
        {
            // Values are stored as given, with no null or blank checks.
            _mass.Reference = reference;
            return this;
        }

        public SpecialCargoBuilder WithStackable(string stackable)
        {
            _mass.Stackable = stackable;
            return this;
        }

        public SpecialCargoBuilder WithDeckOption(string deckOption)
        {
            _mass.DeckOption = deckOption;
            return this;
        }

        public SpecialCargoBuilder WithPol(Port pol)
        {
            _mass.PortOfLoading = pol;
            return this;
        }

        public SpecialCargoBuilder WithPod(Port pod)
        {
            _mass.PortOfDestination = pod;
            return this;
        }
    }
}
