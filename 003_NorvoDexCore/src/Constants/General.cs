namespace NorvoDex.Core.Constants;

/// <summary>
/// Shared names for plug-in files, folders, layers, blocks, workflow steps and messages.
/// </summary>
public struct General
{
    //Rhino
    public const string PluginName = "NorvoDex";

    /// <summary>
    /// Built from the plug-in name, giving "NorvoDexSettings.json"; renaming the plug-in renames
    /// the settings file.
    /// </summary>
    public const string SettingsFileName = PluginName + "Settings.json";

    //Layout page name. When changing this name also change in Rhino the Layout page name .
    //The page name is used to create a separate proj2 folder for the layout to make a stowage plan.
    public const string LayoutPageName = "Layout";
    /// <summary>
    /// Prefix for layout pages created for lashing.
    /// </summary>
    public const string LashingLayoutPrefix = "Lashing_";
    public const string LashingLayoutTemplateFileName = "LashingTemplate.3dm";

    //File
    public const string CommonFolder = "Common";
    /// <summary>
    /// Block name is "Cog" while the file is "CoG.3dm"; the two strings differ in case.
    /// </summary>
    public const string CargoCogBlockName = "Cog";
    public const string CargoCogBlockFileName = "CoG.3dm";
    public const string LashFolder = "Lashing";
    /// <summary>
    /// Subfolders use a forward slash as separator inside the lashing folder.
    /// </summary>
    public const string LashHebFolder = "Lashing/Heb";
    public const string LashStopperFolder = "Lashing/Stopper";
    public const string LinkedLashingBlockName = "TowerLashingPoints"; // of the Tower
    public const string LinkedLashingFileName = "TowerLashingPoints.3dm";
    public const string HydrostaticFileName = "hydrostatic.json";
    public const string CrossCurveFileName = "crosscurves.json";
    public const string LoadingManualFileName = "loadingManual.pdf";

    // Stability Client
    public const string StabilityBaseUrl = "http://localhost:{0}";

    /// <summary>
    /// Used as a wildcard or marker; matching code relies on this exact character.
    /// </summary>
    public const string Asterisk = "*";
    public const string BlockStowGrasshopperFileName = "blockstow.gh";
    public const string PipeStowGrasshopperFileName = "pipestow.gh";
    public const string ChainsForLinesGrasshopperFileName = "chainsforlines.gh";


    //Layer        
    public const string TopViewClippingPlaneName = "TopViewCP";
    /// <summary>
    /// Layer list order is alphabetical, so the leading underscore keeps this entry first.
    /// </summary>
    public const string _3DViewClippingPlaneName = "_3DViewCP"; //Prefix with an underscore to make this name stay on top in the layer list
    public const string TweendeckPrefix = "TD";
    public const string TweendeckName = "Tweendeck";
    public const string HatchCoverPrefix = "HC";
    public const string HatchCoverName = "Hatch";
    public const string GantryCraneName = "GantryCrane";

    /// <summary>
    /// Keys stored on objects to record where they came from and their HEB, stopper and lashing
    /// settings.
    /// </summary>
    public const string ObjectSourceKey = "ObjectSourceKey";
    public const string HebDirectionKey = "HebDirectionKey";
    public const string StopperDirectionKey = "StopperDirectionKey";

    /// <summary>
    /// Step names used to identify workflow steps; renaming one breaks lookups that use the string.
    /// </summary>
    public const string CreateCargoWrapperBlockStep = "CreateCargoWrapperBlockStep";
    
    public const string CaptureMinZSnapshotStepName = "CaptureMinZSnapshotStep";
    public const string RestoreMinZFromSnapshotStepName = "RestoreMinZFromSnapshotStep";
    public const string CreateLashingPointsStepName = "CreateLashingPointsStep";

    public const string InsertHebStepName = "InsertHebStep";
    public const string InsertStopperStepName = "InsertStopperStep";
    public const string InsertChainsStepName = "InsertChainsStep";

    public const string CreateLashingStepName = "CreateLashingStep";
    public const string LashingPatternKey = "LashingPatternKey";
    public const string LashingDirectionKey = "LashingDirectionKey";

    public const string CargoLayerParent = "Cargo";
    public const string CargoLayerPOD = "POD";
    /// <summary>
    /// Layer paths use "::" as Rhino's parent-child separator, so "Cargo::POD" is a sublayer of
    /// "Cargo".
    /// </summary>
    public const string CargoLayerPodFullPath = CargoLayerParent + "::" + CargoLayerPOD;             // e.g. "Cargo::POD" used for cargo block instances by PODCode
    public const string CargoLayerPOL = "POL";
    public const string CargoLayerPolFullPath = CargoLayerParent + "::" + CargoLayerPOL;             // e.g. "Cargo::POL" used for cargo block instances by POLCode
    public const string CargoLayerReference = "Ref";                                                 // e.g. "Cargo Reference" used for cargo block instances by RefCode
    public const string CargoLayerRefFullPath = CargoLayerParent + "::" + CargoLayerReference;       // e.g. "Cargo::Ref" used for cargo block instances by RefCode
    public const string CargoLayerBoxFullPath = CargoLayerParent + "::Box";                          // "Cargo::Box" used for cargo wrappers
    public const string CargoLayerHatchFullPath = CargoLayerParent + "::Hatch";                      // "Cargo::Hatch" used for cargo hatch wrappers
    public const string CargoLayerCogFullPath = CargoLayerParent + "::Cog";                          // "Cargo::Cog" used for cargo cog
    public const string CargoLayerTopViewFullPath = CargoLayerParent + "::TopView";                  //"Cargo::TopView" used for cargo view in top viewport
    public const string CargoLayerSideViewFullPath = CargoLayerParent + "::SideView";                 // "Cargo::SideView" used for cargo view in side/aft viewport
    public const string CargoLayerAftViewFullPath = CargoLayerParent + "::AftView";                   // "Cargo::AftView" used for cargo forward/aftview
    /// <summary>
    /// Built from LashFolder, so it reads "Cargo::Lashing"; changing the folder name also moves
    /// this layer.
    /// </summary>
    public const string CargoLayerLashingSystemFullPath = CargoLayerParent + "::" + LashFolder;           // e.g. "Cargo::Lashing" used for lashing system
    /// <summary>
    /// Nested under the lashing layer: "Cargo::Lashing::Line".
    /// </summary>
    public const string CargoLayerLashingLinesFullPath = CargoLayerLashingSystemFullPath + "::Line";      // e.g. "Cargo::Lashing::Line" used for lashing lines
    public const string CargoLayerModelTextFullPath = CargoLayerParent + "::Modeltext";
    public const string CargoLayerDetailTextFullPath = CargoLayerParent + "::Detailtext";

    /// <summary>
    /// Rigging, wind area and sling force geometry go under "Temp", kept apart from the "Cargo"
    /// tree.
    /// </summary>
    public const string CargoLayerRiggingFullPath = "Temp::Rigging";

    public const string TransverseWindArea = "Temp::WindArea";

    public const string CraneRiggingSlingForce = "Temp::SlingForces";

    /// <summary>
    /// Clipping plane layer lives under the "Ship" tree, not "Cargo".
    /// </summary>
    public const string ViewClippingPlane = "Ship::View::ClippingPlane";

    // Blocks
    public const string MainCargoGeometryName = "MainCargoGeometry";
    public const string CargoEdgesName = "box edge";
    public const string CargoHatchName = "box hatch";
    public const string CargoLabelName = "Cargo Label";
    public const string CargoCogName = "Cargo Cog";

    /// <summary>
    /// Names of tower section curves and frames inside cargo blocks; lookup relies on these exact
    /// strings.
    /// </summary>
    public const string TowerAftCurveName = "AftOD";
    public const string TowerFwdCurveName = "FwdOD";
    public const string TowerFrameAftName = "FrameAft";
    public const string TowerFrameFwdName = "FrameFwd";
    /// <summary>
    /// The stored angle is in radians, as the key name says.
    /// </summary>
    public const string TowerLeanAngleRadiansKey = "TowerLeanAngleRad";

    // Cargo wrapper geometry keys
    public const string WindAreaName = "WindArea";
    /// <summary>
    /// Names of geometry inside the cargo wrapper block.
    /// </summary>
    public const string WindAreaCentroid = "WindAreaCentroid";
    public const string CraneSwingAnchorName = "SwingAnchor";
    public const string CraneLuffingAnchorName = "LuffingAnchor";

    // Message Box
    public const string PleaseSelectCargoOrCover = "Please select cargo/cover";
    /// <summary>
    /// Texts shown to the user in message boxes.
    /// </summary>
    public const string PleaseSelectCargoForLashing = "Please select cargo(s) of a same type for lashing design";
    public const string ToggleClippingPlaneSideView = "Enable auto clipping when clicking in the Side view?";
    public const string ToggleClippingPlane3DViewView = "Also enable Perspective View clipping?";

    // Term
    public const string GetListTanks = "GetListTanks";
    /// <summary>
    /// Fixed terms used as command and request names.
    /// </summary>
    public const string ImportStowagePlan = "ImportStowagePlan";
    /// <summary>
    /// The side view is the Rhino viewport named "Front".
    /// </summary>
    public const string SideView = "Front";
    public const string TopView = "Top";
    public const string PerspectiveView = "Perspective";

    /// <summary>
    /// Group names for layout and wind area objects.
    /// </summary>
    public const string LayoutGroupName = "DefaultLayout";
    public const string WindAreaGroupName = "WindAreaGroup";
    /// <summary>
    /// Value meaning every item is selected.
    /// </summary>
    public const string AllValue = "All";
}
