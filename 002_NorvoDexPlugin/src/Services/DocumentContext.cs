/*
 * A mutable holder for the Rhino document that dialogs and view models work on.
 */
using Rhino;

namespace NorvoDex.Plugin.Services;

public sealed class DocumentContext
{
    public RhinoDoc Doc { get; set; }
}
