namespace NorvoDex.Core.Constants;

/// <summary>
/// Where a dialog is positioned when opened.
/// </summary>
public enum DialogPlacement
{
    CenterOnMouseScreen,   // Position dialog at center of screen where mouse cursor is currently located
    CenterOnScreenOfPoint,
    CenterOnPrimaryScreen  // Position dialog at center of primary screen
}
