/*
 * Declares a disposable crane interaction mode for the viewport. Enable, Disable or Toggle switch
 * it on and off, setters adjust the rigging move options, and StateChanged notifies listeners.
 */
using System;
using NorvoDex.Core.Dto.CraneDto;
using Rhino;

namespace NorvoDex.Rhino.Service.Abstraction;

public interface ICraneViewportInteractionService : IDisposable
{
    event EventHandler<CraneViewportStateChangedEventArgs>? StateChanged;

    bool IsEnabled();

    int ActiveCraneId { get; }

    /// <summary>
    /// Defaults to crane id 0, a fixed move angle, and keeping the rig at its current height.
    /// </summary>
    CraneActionResult Enable(
        RhinoDoc doc,
        int preferredCraneId = 0,
        RiggingMoveAngle moveAngle = RiggingMoveAngle.FixedAngle,
        bool keepRigAtCurrentHeight = true);

    CraneActionResult Disable();

    CraneActionResult Toggle(
        RhinoDoc doc,
        int preferredCraneId = 0,
        RiggingMoveAngle moveAngle = RiggingMoveAngle.FixedAngle,
        bool keepRigAtCurrentHeight = true);

    void SetMoveAngle(RiggingMoveAngle moveAngle);

    void SetKeepRigAtCurrentHeight(bool keepRigAtCurrentHeight);
}
