/*
 * Draws one red warning line at the top centre of the viewports of a single document. One shared
 * static instance holds the message and the runtime serial number of the document that showed it.
 * Show stores both and enables the conduit. Clear disables it only when called for that same
 * document, and DrawForeground skips every view that belongs to another document.
 */
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using System.Drawing;

namespace NorvoDex.Rhino.Workflows.CraneRigging.StepHelper;

/// <summary>
/// Shows a temporary foreground warning while the live sling force is above
/// the user-selected crane capacity.
/// </summary>
internal sealed class SlingForceWarningConduit : DisplayConduit
{
    private const int FontHeight = 16;
    private const int TopOffset = 30;
    /// <summary>
    /// Because there is only one instance, a second Show call, even for another document, replaces
    /// the current message and target document.
    /// </summary>
    private static readonly SlingForceWarningConduit Instance = new();

    private uint _documentSerialNumber;
    private string _message;

    private SlingForceWarningConduit()
    {
    }

    public static void Show(RhinoDoc doc, string message)
    {
        Instance._documentSerialNumber = doc.RuntimeSerialNumber;
        Instance._message = message;
        Instance.Enabled = true;
    }

    public static void Clear(RhinoDoc doc)
    {
        // A Clear call for another document is ignored, so one document cannot hide a warning that
        // belongs to a different one.
        if (Instance._documentSerialNumber != doc.RuntimeSerialNumber)
            return;

        Instance._message = null;
        Instance.Enabled = false;
    }

    protected override void DrawForeground(DrawEventArgs e)
    {
        // The conduit draws in every open document's views, so views whose document does not match
        // draw nothing.
        if (e.RhinoDoc.RuntimeSerialNumber != _documentSerialNumber ||
            string.IsNullOrWhiteSpace(_message))
        {
            return;
        }

        // The text is centred horizontally, 30 px from the top; for an 800 px wide viewport the
        // anchor is (400, 30).
        var center = new Point2d(e.Viewport.Size.Width / 2.0, TopOffset);
        e.Display.Draw2dText(
            "WARNING: " + _message,
            Color.Red,
            center,
            centered: true,
            FontHeight);
    }
}
