using System;

namespace NorvoDex.Rhino.Service.Abstraction;

/// <summary>
/// Side-view interaction for picking a target height; raises <see cref="HeightPicked"/>
/// when a height is picked while enabled.
/// </summary>
public interface ISideViewInteractionService : IDisposable
{
    /// <summary>
    /// Raised only while the interaction is enabled.
    /// </summary>
    event EventHandler<SideViewHeightPickedEventArgs>? HeightPicked;

    bool IsEnabled { get; }

    /// <summary>
    /// Turns height picking on or off.
    /// </summary>
    void SetEnabled(bool enabled);
}
