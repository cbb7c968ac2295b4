/*
 * Fixed command-name strings used to register and invoke the program's commands. Most names begin
 * with `br_`. `Ballast`, `Gm`, `Blockstow`, `Pipestow`, `OpenLoadingManual` and `ChainsForLines`
 * do not, so a lookup cannot assume the prefix.
 */
using NorvoDex.Core.Utils;

namespace NorvoDex.Core.Constants;

public class Commands
{
    public const string ShowEllarixPanel = "br_ShowEllarixPanel";
    public const string MakeLayout = "br_MakeLayout";
    public const string CheckStability = "br_CheckStability";
    public const string SaveTankStates = "br_SaveTankStates";
    public const string Ballast = "Ballast";
    public const string Gm = "Gm";
    public const string ToggleClippingPlane = "br_ToggleClippingPlane";
    public const string ScaleLayout = "br_ScaleLayout";
    public const string PrintLayouts = "br_PrintLayouts";
    public const string SetCargoLayerVisibility = "br_SetCargoLayerVisibility";
    public const string LashingDesign = "br_LashingDesign";
    public const string ToggleGravity = "br_ToggleGravity";
    public const string MoveNextUnload = "br_MoveNextUnload";
    public const string CreateProject = "br_CreateProject";
    /// <summary>
    /// The constant name and its string differ in case ("BlockStow" vs "Blockstow"), as do
    /// `PipeStow` and "Pipestow".
    /// </summary>
    public const string BlockStow = "Blockstow";
    public const string PipeStow = "Pipestow";
    public const string OpenLoadingManual = "OpenLoadingManual";
    public const string ChainsForLines = "ChainsForLines";
    public const string CargoDown = "br_CargoDown";
    public const string CargoUp = "br_CargoUp";
    public const string DistributionStack = "br_DistributionStack";
    public const string MirrorOnXAxis = "br_MirrorOnXAxis";
	public const string MirrorOnYAxis = "br_MirrorOnYAxis";
	public const string Rotate90 = "br_Rotate90";
    public const string VisibilityLine = "br_VisibilityLine";
}
