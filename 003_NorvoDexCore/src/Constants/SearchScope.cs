namespace NorvoDex.Core.Constants;

/// <summary>
/// Specifies whether to search only in instance definition geometry, 
/// only in block instance geometry, or in both.
/// </summary>
public enum SearchScope
{
    /// <summary>
    /// Where a search looks for geometry.
    /// </summary>
    InstanceOnly,
    DefinitionMembersOnly,
    Both
}
