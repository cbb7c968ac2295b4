/*
 * Event data carrying a picked height together with its document; the constructor rejects a null
 * document with ArgumentNullException.
 */
using Rhino;
using System;

namespace NorvoDex.Rhino.Service.Abstraction;

public sealed class SideViewHeightPickedEventArgs : EventArgs
{
    public SideViewHeightPickedEventArgs(RhinoDoc document, double height)
    {
        Document = document ?? throw new ArgumentNullException(nameof(document));
        Height = height;
    }

    public RhinoDoc Document { get; }
    public double Height { get; }
}
