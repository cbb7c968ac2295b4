/*
 * Disposable service contract whose automatic-clipping flag and 3D-view clipping flag are set
 * together through Configure.
 */
using System;

namespace NorvoDex.Rhino.Service.Abstraction;

public interface IAutoClippingService : IDisposable
{
    bool IsEnabled { get; }
    bool Clip3DView { get; }

    void Configure(bool enabled, bool clip3DView);
}
