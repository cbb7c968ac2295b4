/*
 * Mutable event payload for a crane viewport change: enabled flag, active and partner ids,
 * optional angles and overloads, and a message that defaults to empty.
 */
using System;

namespace NorvoDex.Core.Dto.CraneDto;

public sealed class CraneViewportStateChangedEventArgs : EventArgs
{
    public bool IsEnabled { get; set; }
    public int ActiveCraneId { get; set; }
    public CraneAngles? ActiveCraneAngles { get; set; }
    public int PartnerCraneId { get; set; }
    public CraneAngles? PartnerAngles { get; set; }
    public CraneOverload? ActiveCraneOverload { get; set; }
    public CraneOverload? PartnerOverload { get; set; }
    public string Message { get; set; } = string.Empty;
}
