namespace NorvoDex.PluginRefitInternalGenerated;
#nullable enable
/// <summary>
/// PreserveAttribute applied to types to prevent them from being stripped by trimming.
/// </summary>
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
[global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
[global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method | global::System.AttributeTargets.Property | global::System.AttributeTargets.Field | global::System.AttributeTargets.Event | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate)]
internal sealed class PreserveAttribute : global::System.Attribute
{
    /// <summary>
    /// Flag to apply to all children.
    /// </summary>
    public bool AllMembers;

    /// <summary>
    /// Flag to mark conditional (e.g not anywhere to be found).
    /// </summary>
    public bool Conditional;
}
