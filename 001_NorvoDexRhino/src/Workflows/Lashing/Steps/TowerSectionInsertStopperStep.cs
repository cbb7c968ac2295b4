/*
 * Adds or removes stopper blocks inside the block definitions of the selected tower-section
 * instances, so every instance that shares a definition sees the same change. Execute reads the
 * chosen stopper option and per-side quantity from the workflow state. A quantity of zero strips
 * every object tagged by this step. Any quantity from 3 to 9 resolves the stopper block, then
 * builds a placement grid around the aft and forward frames of each distinct tower definition,
 * sitting on the HEB profiles' lowest Z when there are any. The definition is then rebuilt with
 * its non-stopper objects kept and the new stoppers appended. Stoppers are recognised on later
 * runs only by their ObjectSourceKey user string, so each run replaces earlier stoppers rather
 * than adding to them.
 */
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.LashingDto;
using NorvoDex.Core.Dto.LayerDto;
using NorvoDex.Core.Dto.WorkflowDto;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Workflows.Lashing.Steps;

/// <summary>
/// Step that maintains stopper blocks inside tower section definitions.
/// </summary>
internal sealed class TowerSectionInsertStopperStep : ICargoLashingWorkflowStep
{
    /// <summary>
    /// Quantity value that means "remove stoppers" instead of "insert stoppers"; it is also the
    /// default when the state holds no quantity.
    /// </summary>
    private const int ZeroStopperQuantityPerSide = 0;
    /// <summary>
    /// Yaw applied to port stoppers, a quarter turn about Z; starboard uses three quarters and the
    /// longitudinal stoppers use a half turn (aft) or none (forward).
    /// </summary>
    private const double BaseYawRad = Math.PI / 2;
    /// <summary>
    /// Target spacing between neighbouring stoppers on one side, in document units;
    /// BuildCentersInRange uses it only while the frame is long enough.
    /// </summary>
    private const double InnerGap = 5.0;
    /// <summary>
    /// Clearance kept between the outermost stopper and the frame end on each side of the row.
    /// </summary>
    private const double EdgeGap = 0.0;
    /// <summary>
    /// Valid non-zero quantities run from 3 to 9 inclusive; GetGroupSizes has one split for each of
    /// these values.
    /// </summary>
    private const int MinStopperQuantityPerSide = 3;
    private const int MaxStopperQuantityPerSide = 9;
    private const string FrameLabelAft = "Aft";
    private const string FrameLabelForward = "Fwd";
    private const string SideLabelPort = "Port";
    private const string SideLabelStarboard = "Starboard";
    private const string SideLabelLongitudinal = "Longitudinal";

    #region Properties

    /// <summary>
    /// Gets the unique step name.
    /// </summary>
    public string Name => "InsertStopperStep";

    #endregion Properties

    #region Methods

    /// <summary>
    /// Inserts stopper blocks inside the frame definitions of selected tower sections.
    /// </summary>
    public CargoLashingStepResult Execute(CargoLashingWorkflowContext context)
    {
        if (context?.Doc is null)
            return CargoLashingStepResult.Fail("Document is not available.");

        List<InstanceObject> towers = ResolveTowerInstances(context);
        if (towers.Count == 0)
            return CargoLashingStepResult.Fail("No tower section instances were selected for stopper insertion.");

        // The option is read before the quantity is checked, but it is only needed on the insert
        // path; clearing works without any selected option.
        StopperOptionItem? selectedStopperOption = context.TryGetState<StopperOptionItem>("SelectedStopperOption", out StopperOptionItem? stopperOption)
            ? stopperOption
            : null;
        // A missing quantity state gives 0, so an unset quantity clears stoppers instead of
        // failing.
        int quantityPerSide = ResolveStopperQuantityPerSide(context);
        bool requestsClear = quantityPerSide == ZeroStopperQuantityPerSide;
        // Zero is let through as a clear request; for example 2 or 10 fails here, while 0, 3 and 9
        // pass.
        if (!requestsClear &&
            quantityPerSide is < MinStopperQuantityPerSide or > MaxStopperQuantityPerSide)
        {
            return CargoLashingStepResult.Fail("Stopper quantity invalid.");
        }

        bool updated;
        string? updateError;
        int affectedTowerDefinitions;
        int insertedStoppers;
        if (requestsClear)
        {
            (updated, updateError, affectedTowerDefinitions, insertedStoppers) = ClearStopperOnTowerDefinitions(context.Doc, towers);
        }
        else
        {
            // A "none" option is refused only when inserting, since the clear path has already
            // been taken for quantity 0.
            if (IsStopperInsertionDisabled(selectedStopperOption))
                return CargoLashingStepResult.Fail("Stopper insertion is disabled.");

            if (!HasValidStopperConfiguration(selectedStopperOption))
                return CargoLashingStepResult.Fail("Selected stopper option is missing configuration.");

            // The null-forgiving operator is justified because HasValidStopperConfiguration has
            // just returned false for a null option.
            StopperOptionItem resolvedStopperOption = selectedStopperOption!;
            if (!TryResolveStopperDefinition(context, resolvedStopperOption, out InstanceDefinition? stopperDefinition, out BoundingBox stopperDefinitionBoundingBox, out string? error))
                return CargoLashingStepResult.Fail(error!);

            (updated, updateError, affectedTowerDefinitions, insertedStoppers) = ApplyStopperOnTowerDefinitions(context.Doc, towers, context.LayerContext, stopperDefinition!, stopperDefinitionBoundingBox, quantityPerSide, resolvedStopperOption);
        }
        // Both branches leave updateError set when updated is false, so the message passed to Fail
        // is never null here.
        if (!updated)
            return CargoLashingStepResult.Fail(updateError!);

        return requestsClear
            ? CargoLashingStepResult.Ok($"Cleared stopper object(s) on {affectedTowerDefinitions} tower definition(s).")
            : CargoLashingStepResult.Ok($"Inserted {insertedStoppers} stopper block(s) on {affectedTowerDefinitions} tower definition(s).");
    }

    /// <summary>
    /// Resolves valid tower instances from current steps or authored context state.
    /// </summary>
    private static List<InstanceObject> ResolveTowerInstances(CargoLashingWorkflowContext context)
    {
        // Keeps only the target instances that the cargo service accepts as tower sections; other
        // selected cargo types are dropped without error.
        return context.ValidateTargetInstances()
            .Where(item => context.CargoService.IsValidCargoByType(context.Doc!, item, CargoType.TowerSection))
            .ToList();
    }

    /// <summary>
    /// Resolves the normalized stopper quantity per side from context state.
    /// </summary>
    private static int ResolveStopperQuantityPerSide(CargoLashingWorkflowContext context)
    {
        // The value is returned as stored; range checking happens in Execute, not here.
        return context.TryGetState<int>("SelectedStopperQuantityPerSide", out int quantity)
            ? quantity
            : ZeroStopperQuantityPerSide;
    }

    /// <summary>
    /// Returns whether the selected option explicitly disables stopper insertion.
    /// </summary>
    private static bool IsStopperInsertionDisabled(StopperOptionItem? selectedStopperOption)
    {
        // A null option is not treated as disabled here; HasValidStopperConfiguration rejects it
        // next with a different message.
        return selectedStopperOption?.IsNone == true;
    }

    /// <summary>
    /// Returns whether selected option contains valid block identity metadata.
    /// </summary>
    private static bool HasValidStopperConfiguration(StopperOptionItem? selectedStopperOption)
    {
        // All four conditions must hold; a strength of zero or less counts as missing
        // configuration because it is written onto every stopper later.
        return selectedStopperOption is not null &&
            !string.IsNullOrWhiteSpace(selectedStopperOption.BlockName) &&
            !string.IsNullOrWhiteSpace(selectedStopperOption.BlockFileName) &&
            selectedStopperOption.MaxKn > 0;
    }

    /// <summary>
    /// Resolves the stopper instance definition from the selected stopper option.
    /// </summary>
    private static bool TryResolveStopperDefinition(
        CargoLashingWorkflowContext context,
        StopperOptionItem selectedStopperOption,
        out InstanceDefinition? stopperDefinition,
        out BoundingBox stopperDefinitionBoundingBox,
        out string? error)
    {
        stopperDefinition = null;
        stopperDefinitionBoundingBox = BoundingBox.Empty;
        error = null;

        // Names are trimmed before the lookup, so surrounding whitespace in the option does not
        // affect which block is found.
        string blockName = selectedStopperOption.BlockName?.Trim() ?? string.Empty;
        string blockFileName = selectedStopperOption.BlockFileName?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(blockName))
        {
            error = "Stopper block name is missing.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(blockFileName))
        {
            error = "Stopper block file name is missing.";
            return false;
        }

        // The shared helper finds or loads the block under the "Lashing/Stopper" category and sets
        // both stopperDefinition and error, so this method returns its failure unchanged.
        if (!StepHelperUtils.TryResolveLashingBlockDefinition(
            context.Doc!,
            "Lashing/Stopper",
            blockName,
            blockFileName,
            context.LayerContext,
            out stopperDefinition,
            out error))
        {
            return false;
        }

        // The definition's bounding box drives all placement math later: rotation pivot, rotated
        // extents and bottom Z.
        stopperDefinitionBoundingBox = Utils.BlockUtils.GetBoundingBoxBlockDefinition(stopperDefinition);

        if (!stopperDefinitionBoundingBox.IsValid)
        {
            error = $"Invalid bounding box for stopper block '{stopperDefinition.Name}'.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Applies stopper geometry on each distinct selected tower definition.
    /// </summary>
    private static (bool Success, string? Error, int AffectedTowerDefinitions, int InsertedStoppers) ApplyStopperOnTowerDefinitions(
        RhinoDoc doc,
        IReadOnlyList<InstanceObject> towers,
        LashingContext layerContext,
        InstanceDefinition stopperDefinition,
        BoundingBox stopperDefBBox,
        int quantityPerSide,
        StopperOptionItem selectedStopperOption)
    {
        // Several selected instances can share one definition; the index set makes each definition
        // be rebuilt once and counted once.
        HashSet<int> processedDefinitionIds = [];
        int affectedTowerDefinitions = 0;
        int insertedStoppers = 0;

        foreach (InstanceObject tower in towers)
        {
            InstanceDefinition? towerDefinition = tower.InstanceDefinition;
            // HashSet.Add returns false for a definition index already seen, so duplicates are
            // skipped in the same test as the null check.
            if (towerDefinition is null ||
                !processedDefinitionIds.Add(towerDefinition.Index))
            {
                continue;
            }

            (bool updated, string? updateError, int insertedCount) = UpsertStopperOnDefinition(
                doc,
                towerDefinition,
                layerContext,
                stopperDefinition,
                stopperDefBBox,
                quantityPerSide,
                selectedStopperOption);

            // The first failing definition stops the loop and the counts reported are zero;
            // definitions rebuilt in earlier iterations stay rebuilt.
            if (!updated)
            {
                return (
                    false,
                    $"Tower definition '{towerDefinition.Name}': {updateError}",
                    0,
                    0);
            }

            affectedTowerDefinitions++;
            insertedStoppers += insertedCount;
        }

        return (true, null, affectedTowerDefinitions, insertedStoppers);
    }

    /// <summary>
    /// Clears stopper geometry from each distinct selected tower definition.
    /// </summary>
    private static (bool Success, string? Error, int AffectedTowerDefinitions, int InsertedStoppers) ClearStopperOnTowerDefinitions(
        RhinoDoc doc,
        IReadOnlyList<InstanceObject> towers)
    {
        // Same dedupe rule as the insert path, so the reported count is of distinct definitions,
        // not of selected instances.
        HashSet<int> processedDefinitionIds = [];
        int affectedTowerDefinitions = 0;

        foreach (InstanceObject tower in towers)
        {
            InstanceDefinition? towerDefinition = tower.InstanceDefinition;
            if (towerDefinition is null ||
                !processedDefinitionIds.Add(towerDefinition.Index))
            {
                continue;
            }

            // An empty additions list makes TryReplaceDefinitionGeometry drop every tagged stopper
            // and keep everything else, which is the whole clear operation.
            if (!TryReplaceDefinitionGeometry(doc, towerDefinition, [], out string? error))
            {
                return (
                    false,
                    $"Tower definition '{towerDefinition.Name}': {error}",
                    0,
                    0);
            }

            affectedTowerDefinitions++;
        }

        // The inserted count is always zero for a clear so the tuple matches the insert path's
        // shape.
        return (true, null, affectedTowerDefinitions, 0);
    }

    /// <summary>
    /// Snapshot stopper bounds used to map block corners into a placement plane.
    /// </summary>
    private readonly struct RotatedStopperBounds
    {
        /// <summary>
        /// Initializes bounds from a rotated stopper bounding box.
        /// </summary>
        public RotatedStopperBounds(BoundingBox boundingBox)
        {
            // Holds the axis-aligned extents of the stopper after yaw, which differ from the
            // unrotated box when the yaw is a quarter turn.
            MinX = boundingBox.Min.X;
            MaxX = boundingBox.Max.X;
            MinY = boundingBox.Min.Y;
            MaxY = boundingBox.Max.Y;
            // For a 10 by 4 box rotated a quarter turn, SizeX becomes 4 and SizeY becomes 10; the
            // half-turn and identity cases keep the original sizes.
            SizeX = boundingBox.Max.X - boundingBox.Min.X;
            SizeY = boundingBox.Max.Y - boundingBox.Min.Y;
            // The box is rotated about its own center, so this center matches the unrotated one;
            // the snap builders use it as the reference point along the free axis.
            Center = boundingBox.Center;
        }

        public double MinX { get; }
        public double MaxX { get; }
        public double MinY { get; }
        public double MaxY { get; }
        public double SizeX { get; }
        public double SizeY { get; }
        public Point3d Center { get; }

        /// <summary>
        /// Returns a debug summary of the rotated bounds.
        /// </summary>
        public override string ToString()
        {
            return FormattableString.Invariant(
                $"MinX={MinX:0.###}, MaxX={MaxX:0.###}, MinY={MinY:0.###}, MaxY={MaxY:0.###}, SizeX={SizeX:0.###}, SizeY={SizeY:0.###}, Center=({Center.X:0.###}, {Center.Y:0.###}, {Center.Z:0.###})");
        }
    }

    /// <summary>
    /// Frame metadata needed to place stopper grids on each side.
    /// </summary>
    private sealed class FrameInfo
    {
        public FrameInfo(string name, BoundingBox boundingBox)
        {
            // A null name becomes empty so later case-insensitive name comparisons never see null.
            Name = name ?? string.Empty;
            BoundingBox = boundingBox;
        }

        public string Name { get; }
        public BoundingBox BoundingBox { get; }
    }

    /// <summary>
    /// Definition-local geometry payload used to recreate block content.
    /// </summary>
    private sealed class DefinitionObjectData
    {
        public DefinitionObjectData(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes;
        }

        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
    }

    /// <summary>
    /// Upserts stopper blocks on all frames in a tower section definition.
    /// </summary>
    private static (bool Success, string? Error, int InsertedStoppers) UpsertStopperOnDefinition(
        RhinoDoc doc,
        InstanceDefinition towerDefinition,
        LashingContext layerContext,
        InstanceDefinition stopperDefinition,
        BoundingBox stopperDefBBox,
        int quantityPerSide,
        StopperOptionItem selectedStopperOption)
    {
        (FrameInfo? frameAft, FrameInfo? frameFwd) = ResolveTowerFrames(towerDefinition);

        // Both frames are required; a tower with only one of them fails instead of getting a
        // partial set of stoppers.
        if (frameAft is null || frameFwd is null)
            return (false, "Could not find frame geometry to place stopper blocks.", 0);

        // When no HEB object is found, hebBottomZ stays 0 and is ignored, and each frame falls
        // back to its own lowest Z.
        bool hasHebBottom = TryResolveHebBottomZ(towerDefinition, out double hebBottomZ);

        // The aft additions are added first and the forward ones after, so the list order follows
        // that sequence in the rebuilt definition.
        List<DefinitionObjectData> additions = new List<DefinitionObjectData>();
        AddFrameStopperAdditions(
            additions,
            frameAft,
            isAft: true,
            hasHebBottom,
            hebBottomZ,
            quantityPerSide,
            stopperDefinition,
            stopperDefBBox,
            layerContext.LashingSystem,
            selectedStopperOption);
        AddFrameStopperAdditions(
            additions,
            frameFwd,
            isAft: false,
            hasHebBottom,
            hebBottomZ,
            quantityPerSide,
            stopperDefinition,
            stopperDefBBox,
            layerContext.LashingSystem,
            selectedStopperOption);

        // Empty additions would turn the rebuild into a clear, so this case is reported as a
        // failure instead.
        if (additions.Count == 0)
            return (false, "No stopper blocks were generated from tower geometry.", 0);

        if (!TryReplaceDefinitionGeometry(doc, towerDefinition, additions, out string? error))
            return (false, error!, 0);

        // Every addition is one stopper block, so the list length is the inserted count for this
        // definition.
        return (true, null, additions.Count);
    }

    /// <summary>
    /// Resolves aft and forward frame geometry from the tower definition.
    /// </summary>
    private static (FrameInfo? FrameAft, FrameInfo? FrameFwd) ResolveTowerFrames(InstanceDefinition towerDefinition)
    {
        List<FrameInfo> frames = [];
        CollectFramesRecursive(towerDefinition, Transform.Identity, frames);
        // Matching is case-insensitive and takes the first hit in depth-first object order, so a
        // duplicate-named frame later in the traversal is ignored.
        FrameInfo? frameAft = frames.FirstOrDefault(frame => string.Equals(frame.Name, "FrameAft", StringComparison.OrdinalIgnoreCase));
        FrameInfo? frameFwd = frames.FirstOrDefault(frame => string.Equals(frame.Name, "FrameFwd", StringComparison.OrdinalIgnoreCase));
        return (frameAft, frameFwd);
    }

    /// <summary>
    /// Helper method to generate stopper blocks for a specific frame on one side.
    /// </summary>
    private static void AddFrameStopperAdditions(
        List<DefinitionObjectData> additions,
        FrameInfo? frame,
        bool isAft,
        bool hasHebBottom,
        double hebBottomZ,
        int quantityPerSide,
        InstanceDefinition stopperDefinition,
        BoundingBox stopperDefBBox,
        int lashingSystemLayerIndex,
        StopperOptionItem selectedStopperOption)
    {
        if (additions is null || frame is null)
            return;

        // Stoppers on both frames share the HEB bottom when present, so they stand on the same
        // level even if the frames differ in height.
        double targetBottomZ = hasHebBottom ? hebBottomZ : frame.BoundingBox.Min.Z;
        additions.AddRange(BuildStopperAdditionsForFrame(
            frame.BoundingBox,
            isAft,
            quantityPerSide,
            stopperDefinition,
            stopperDefBBox,
            targetBottomZ,
            lashingSystemLayerIndex,
            selectedStopperOption));
    }

    /// <summary>
    /// Builds definition-local stopper blocks for one frame.
    /// </summary>
    private static IReadOnlyList<DefinitionObjectData> BuildStopperAdditionsForFrame(
        BoundingBox frameBoundingBox,
        bool isAft,
        int quantityPerSide,
        InstanceDefinition stopperDefinition,
        BoundingBox stopperDefBBox,
        double targetBottomZ,
        int lashingSystemLayerIndex,
        StopperOptionItem selectedStopperOption)
    {
        if (!frameBoundingBox.IsValid || !stopperDefBBox.IsValid)
            return [];

        List<DefinitionObjectData> additions = [];
        string frameLabel = isAft ? FrameLabelAft : FrameLabelForward;
        // Port stoppers face +Y after this yaw and starboard stoppers, turned three quarters, face
        // -Y; their extents are identical, so port sizes are also used to space starboard rows.
        const double baseRotationRad = BaseYawRad;
        const double portRotationRad = Math.PI * 1.5;
        // Aft stoppers are turned half a revolution so they face -X, while forward stoppers keep
        // their block orientation and face +X.
        double longitudinalRotationRad = isAft ? Math.PI : 0;
        // Each rotated bounds value is computed once per frame and reused for every stopper of
        // that side.
        RotatedStopperBounds portStopperDefBBox = GetRotatedBounds(stopperDefBBox, baseRotationRad);
        RotatedStopperBounds starboardStopperDefBBox = GetRotatedBounds(stopperDefBBox, portRotationRad);
        RotatedStopperBounds longitudinalStopperDefBBox = GetRotatedBounds(stopperDefBBox, longitudinalRotationRad);

        Utils.Logger.Debug($"Port bounding: {portStopperDefBBox}");
        Utils.Logger.Debug($"Starboard bounding: {starboardStopperDefBBox}");
        Utils.Logger.Debug($"Longitudinal bounding: {longitudinalStopperDefBBox}");

        (int xCount, int yCount) = GetGroupSizes(quantityPerSide);
        // Port and starboard rows share these X centers, spread along the frame length using the
        // rotated stopper width.
        List<double> xCenters = BuildCentersInRange(
            frameBoundingBox.Min.X,
            frameBoundingBox.Max.X,
            xCount,
            portStopperDefBBox.SizeX,
            InnerGap,
            EdgeGap);
        Utils.Logger.Debug($"x center values: [{string.Join(", ", xCenters.Select(x => x.ToString("0.###")))}]");

        // Longitudinal stoppers are spread across the frame width using the longitudinal rotated
        // depth.
        List<double> yCenters = BuildCentersInRange(
            frameBoundingBox.Min.Y,
            frameBoundingBox.Max.Y,
            yCount,
            longitudinalStopperDefBBox.SizeY,
            InnerGap,
            EdgeGap);
        Utils.Logger.Debug($"y center values: [{string.Join(", ", yCenters.Select(x => x.ToString("0.###")))}]");

        // One counter is shared by all three sides of this frame, so names run on across sides,
        // such as Stopper_Aft_Port_1, Stopper_Aft_Starboard_2, Stopper_Aft_Longitudinal_3; it
        // restarts for the other frame.
        int index = 0;

        // Port stoppers put their rotated min-Y face on the frame's max Y, so they sit just
        // outside the frame on the +Y side.
        foreach (double x in xCenters)
        {
            AddStopperAtYContact(
                additions,
                stopperDefinition,
                stopperDefBBox,
                frameLabel,
                SideLabelPort,
                targetBottomZ,
                lashingSystemLayerIndex,
                ref index,
                targetCenterX: x,
                targetContactY: frameBoundingBox.Max.Y,
                useMinYFace: true,
                rotatedBounds: portStopperDefBBox,
                yawRadians: baseRotationRad,
                selectedStopperOption);
        }

        // Starboard stoppers put their rotated max-Y face on the frame's min Y, so they sit
        // outside on the -Y side.
        foreach (double x in xCenters)
        {
            AddStopperAtYContact(
                additions,
                stopperDefinition,
                stopperDefBBox,
                frameLabel,
                SideLabelStarboard,
                targetBottomZ,
                lashingSystemLayerIndex,
                ref index,
                targetCenterX: x,
                targetContactY: frameBoundingBox.Min.Y,
                useMinYFace: false,
                rotatedBounds: starboardStopperDefBBox,
                yawRadians: portRotationRad,
                selectedStopperOption);
        }

        // The longitudinal row goes on the outer end: aft stoppers put their max-X face on the
        // frame's min X, forward ones their min-X face on the frame's max X.
        foreach (double y in yCenters)
        {
            AddStopperAtXContact(
                additions,
                stopperDefinition,
                stopperDefBBox,
                frameLabel,
                SideLabelLongitudinal,
                targetBottomZ,
                lashingSystemLayerIndex,
                ref index,
                targetCenterY: y,
                targetContactX: isAft ? frameBoundingBox.Min.X : frameBoundingBox.Max.X,
                useMinXFace: !isAft,
                rotatedBounds: longitudinalStopperDefBBox,
                yawRadians: longitudinalRotationRad,
                selectedStopperOption);
        }

        // Per frame this holds 2 × xCount + yCount stoppers, which equals the requested quantity
        // when each row gets its full count.
        return additions;
    }

    /// <summary>
    /// Adds one stopper contacting a frame plane along Y with bottom coincidence.
    /// </summary>
    private static void AddStopperAtYContact(
        ICollection<DefinitionObjectData> additions,
        InstanceDefinition? stopperDefinition,
        BoundingBox stopperDefBBox,
        string frameLabel,
        string sideLabel,
        double targetBottomZ,
        int lashingSystemLayerIndex,
        ref int index,
        double targetCenterX,
        double targetContactY,
        bool useMinYFace,
        RotatedStopperBounds rotatedBounds,
        double yawRadians,
        StopperOptionItem selectedStopperOption)
    {
        // The index is only advanced when a stopper is actually added, so skipped calls leave no
        // gaps in the names.
        if (additions is null || stopperDefinition is null)
            return;

        Transform localTransform = BuildTransformSnapOnY(
            stopperDefBBox,
            rotatedBounds,
            yawRadians,
            targetCenterX,
            targetContactY,
            useMinYFace,
            targetBottomZ);

        // The pre-increment gives names starting at 1.
        additions.Add(CreateStopperDefinitionObject(
            stopperDefinition,
            localTransform,
            $"Stopper_{frameLabel}_{sideLabel}_{++index}",
            lashingSystemLayerIndex,
            selectedStopperOption));
    }

    /// <summary>
    /// Adds one stopper contacting a frame plane along X with bottom coincidence.
    /// </summary>
    private static void AddStopperAtXContact(
        ICollection<DefinitionObjectData> additions,
        InstanceDefinition? stopperDefinition,
        BoundingBox stopperDefinitionBoundingBox,
        string frameLabel,
        string sideLabel,
        double targetBottomZ,
        int lashingSystemLayerIndex,
        ref int index,
        double targetCenterY,
        double targetContactX,
        bool useMinXFace,
        RotatedStopperBounds rotatedBounds,
        double yawRadians,
        StopperOptionItem selectedStopperOption)
    {
        // Mirror of AddStopperAtYContact with the roles of X and Y swapped; it is used only for
        // the longitudinal row.
        if (additions is null || stopperDefinition is null)
            return;

        Transform localTransform = BuildTransformSnapOnX(
            stopperDefinitionBoundingBox,
            rotatedBounds,
            yawRadians,
            targetCenterY,
            targetContactX,
            useMinXFace,
            targetBottomZ);

        additions.Add(CreateStopperDefinitionObject(
            stopperDefinition,
            localTransform,
            $"Stopper_{frameLabel}_{sideLabel}_{++index}",
            lashingSystemLayerIndex,
            selectedStopperOption));
    }

    /// <summary>
    /// Builds a snap transform so rotated bounds contact the selected Y plane at center X and bottom Z.
    /// </summary>
    private static Transform BuildTransformSnapOnY(
        BoundingBox stopperDefinitionBoundingBox,
        RotatedStopperBounds rotatedBounds,
        double yawRadians,
        double targetCenterX,
        double targetContactY,
        bool useMinYFace,
        double targetBottomZ)
    {
        // The pivot is the unrotated box center, the same as in GetRotatedBounds, so rotatedBounds
        // describes exactly where this rotation puts the block.
        Transform rotation = Transform.Rotation(
            yawRadians,
            Vector3d.ZAxis,
            stopperDefinitionBoundingBox.Center);

        // Picks which rotated face touches the contact plane; for example rotated MinY = -5 and
        // contact Y = 100 give deltaY = 105, putting that face on Y = 100.
        double contactY = useMinYFace ? rotatedBounds.MinY : rotatedBounds.MaxY;
        // The rotated center is shifted onto the requested X center, so the stopper is centred on
        // its slot along the row.
        double deltaX = targetCenterX - rotatedBounds.Center.X;
        double deltaY = targetContactY - contactY;
        // Yaw about Z does not change Z extents, so the unrotated min Z is used to put the block's
        // bottom on the target Z.
        double deltaZ = targetBottomZ - stopperDefinitionBoundingBox.Min.Z;

        Transform translation = Transform.Translation(deltaX, deltaY, deltaZ);
        // With RhinoCommon's matrix order, translation * rotation applies the rotation first and
        // then the shift computed from the rotated bounds.
        return translation * rotation;
    }

    /// <summary>
    /// Builds a snap transform so rotated bounds contact the selected X plane at center Y and bottom Z.
    /// </summary>
    private static Transform BuildTransformSnapOnX(
        BoundingBox stopperDefinitionBoundingBox,
        RotatedStopperBounds rotatedBounds,
        double yawRadians,
        double targetCenterY,
        double targetContactX,
        bool useMinXFace,
        double targetBottomZ)
    {
        Transform rotation = Transform.Rotation(
            yawRadians,
            Vector3d.ZAxis,
            stopperDefinitionBoundingBox.Center);

        // Same face selection as the Y version, applied to X; for example rotated MaxX = 5 and
        // contact X = 0 give deltaX = -5.
        double contactX = useMinXFace ? rotatedBounds.MinX : rotatedBounds.MaxX;
        double deltaX = targetContactX - contactX;
        double deltaY = targetCenterY - rotatedBounds.Center.Y;
        double deltaZ = targetBottomZ - stopperDefinitionBoundingBox.Min.Z;

        Transform translation = Transform.Translation(deltaX, deltaY, deltaZ);
        return translation * rotation;
    }

    /// <summary>
    /// Computes axis-aligned bounds of the stopper definition after yaw rotation.
    /// </summary>
    private static RotatedStopperBounds GetRotatedBounds(BoundingBox stopperDefinitionBoundingBox, double yawRadians)
    {
        // Must use the same pivot and axis as the snap builders, or the computed contact faces
        // would not match the placed block.
        Transform rotation = Transform.Rotation(
            yawRadians,
            Vector3d.ZAxis,
            stopperDefinitionBoundingBox.Center);

        // All eight corners are rotated and re-boxed, so the result is the axis-aligned hull of
        // the rotated box, not a rotated box.
        Point3d[] corners = stopperDefinitionBoundingBox.GetCorners();
        for (int i = 0; i < corners.Length; i++)
            corners[i].Transform(rotation);

        return new RotatedStopperBounds(new BoundingBox(corners));
    }

    /// <summary>
    /// Builds centers for one axis using overlap-friendly mirrored placement with edge gaps.
    /// </summary>
    private static List<double> BuildCentersInRange(
        double min,
        double max,
        int count,
        double itemSize,
        double innerGap,
        double edgeGap)
    {
        List<double> centers = new List<double>();
        // A zero or negative count yields no centers, so that side gets no stoppers.
        if (count <= 0)
            return centers;

        double rangeCenter = (min + max) * 0.5;
        // A single item is centred in the range regardless of its size.
        if (count == 1)
        {
            centers.Add(rangeCenter);
            return centers;
        }

        double halfItem = itemSize * 0.5;
        // Distance from the range edge to the outermost item's center, keeping the item and the
        // edge gap inside the range.
        double firstCenter = halfItem + edgeGap;
        // Despite its name this is the span available for centers: range length minus item size
        // minus both edge gaps; for a range 0..100 with size 10 and gap 0 it is 90.
        double lastCenter = max - min - 2.0 * firstCenter;
        // When the item plus edge gaps fill or exceed the range, the whole row collapses to one
        // centred item, so fewer stoppers than requested are produced.
        if (lastCenter <= 2.3283064365386963e-10)
        {
            // Range is smaller than required edge gaps: keep overlap-friendly centered placement.
            centers.Add(rangeCenter);
            return centers;
        }

        // Preferred pitch: item width plus inner gap, 10 + 5 = 15 with the constants used here.
        double tightStep = itemSize + innerGap;
        // Largest pitch that still keeps the outer items within the available span.
        double maxAllowedStep = lastCenter / (count - 1);
        // Uses the tight pitch when it fits, otherwise compresses; for range 0..20, size 10 and
        // count 3 the span is 10, the step becomes 5, and the items overlap.
        double step = Math.Min(tightStep, maxAllowedStep);
        // The group is centred on the range middle; for range 0..100, count 3 and step 15 the
        // centers are 35, 50 and 65.
        double groupCenter = rangeCenter - (count - 1) * step * 0.5;
        for (int i = 0; i < count; i++)
            centers.Add(groupCenter + i * step);

        return centers;
    }

    /// <summary>
    /// Computes X/Y group counts per side from quantity per side.
    /// </summary>
    private static (int XCount, int YCount) GetGroupSizes(int quantity)
    {
        // Out-of-range quantities are clamped to 3 or 9 here, though Execute has already rejected
        // them before this point.
        quantity = Math.Max(MinStopperQuantityPerSide, Math.Min(MaxStopperQuantityPerSide, quantity));

        // Each split gives 2 × X + Y equal to the quantity, for example 7 gives (2, 3): two each
        // on port and starboard and three longitudinal.
        return quantity switch
        {
            3 => (1, 1),
            4 => (1, 2),
            5 => (2, 1),
            6 => (2, 2),
            7 => (2, 3),
            8 => (3, 2),
            9 => (3, 3),
            _ => (1, 1)
        };
    }

    /// <summary>
    /// Resolves the minimum Z coordinate of HEB profiles inside a tower definition.
    /// </summary>
    private static bool TryResolveHebBottomZ(InstanceDefinition towerDefinition, out double hebBottomZ)
    {
        hebBottomZ = 0.0;
        if (towerDefinition is null)
            return false;

        bool hasHeb = false;
        // Starts at the largest double so the first valid HEB box always lowers it; hasHeb tells
        // whether any value was actually found.
        double minHebBottomZ = double.MaxValue;
        // The fresh empty set starts cycle tracking at the root definition.
        CollectHebBottomRecursive(towerDefinition, Transform.Identity, ref hasHeb, ref minHebBottomZ, []);

        if (!hasHeb)
            return false;

        hebBottomZ = minHebBottomZ;
        return true;
    }

    /// <summary>
    /// Collects minimum bottom Z for HEB objects recursively over nested definitions.
    /// </summary>
    private static void CollectHebBottomRecursive(
        InstanceDefinition? definition,
        Transform definitionToRoot,
        ref bool hasHeb,
        ref double minHebBottomZ,
        HashSet<int> visited)
    {
        // The visited set guards against a definition that contains itself along the current
        // nesting path.
        if (definition is null || !visited.Add(definition.Index))
            return;

        foreach (RhinoObject? rhinoObject in definition.GetObjects() ?? [])
        {
            if (rhinoObject is null)
                continue;

            // HEB profiles are recognised only by the ObjectSourceKey tag set by the HEB step, not
            // by name or geometry.
            if (IsHebObject(rhinoObject))
            {
                BoundingBox objectBoundingBox = Utils.RhinoObjectUtils.GetBoundingBoxInTargetCoordinates(
                    rhinoObject,
                    definitionToRoot,
                    skipTextEntity: false,
                    skipHidden: false);

                if (objectBoundingBox.IsValid)
                {
                    hasHeb = true;
                    // Boxes are computed in root-definition coordinates, so the minimum is
                    // comparable across all nesting levels.
                    minHebBottomZ = Math.Min(minHebBottomZ, objectBoundingBox.Min.Z);
                }
            }

            // Unlike frame lookup, this descends into every nested instance, whatever its name.
            if (rhinoObject is InstanceObject nested && nested.InstanceDefinition is not null)
            {
                // Composing parent-to-root with the instance's own transform maps the nested
                // definition's coordinates into the root definition.
                Transform nestedTransform = definitionToRoot * nested.InstanceXform;
                CollectHebBottomRecursive(
                    nested.InstanceDefinition,
                    nestedTransform,
                    ref hasHeb,
                    ref minHebBottomZ,
                    [.. visited]);
            }
        }
    }

    /// <summary>
    /// Creates a definition-local stopper block.
    /// </summary>
    private static DefinitionObjectData CreateStopperDefinitionObject(
        InstanceDefinition stopperDefinition,
        Transform localTransform,
        string name,
        int layerIndex,
        StopperOptionItem selectedStopperOption)
    {
        var attributes = new ObjectAttributes
        {
            Name = name,
        };

        // A negative index leaves the attribute's default layer in place.
        if (layerIndex >= 0)
            attributes.LayerIndex = layerIndex;

        // This tag is the only thing IsStopperObject checks, so it is what lets later runs and the
        // clear path find and replace these stoppers.
        attributes.SetUserString("ObjectSourceKey", "InsertStopperStep");
        // Invariant culture keeps the decimal separator fixed whatever the user's locale.
        attributes.SetUserString("strength in kN", selectedStopperOption.MaxKn.ToString(System.Globalization.CultureInfo.InvariantCulture));

        return new DefinitionObjectData(
            new InstanceReferenceGeometry(stopperDefinition.Id, localTransform),
            attributes);
    }

    /// <summary>
    /// Replaces all stopper geometry in a definition and keeps all other objects.
    /// </summary>
    private static bool TryReplaceDefinitionGeometry(
        RhinoDoc doc,
        InstanceDefinition definition,
        IReadOnlyList<DefinitionObjectData> additions,
        out string? error)
    {
        error = null;

        if (doc is null || definition is null)
        {
            error = "Document or definition is invalid.";
            return false;
        }

        // The two lists are filled in step, so each geometry keeps its own attributes by position
        // when passed to ModifyGeometry.
        List<GeometryBase> geometryList = [];
        List<ObjectAttributes> attributesList = [];

        // Existing objects are read before any change, because ModifyGeometry replaces the
        // definition's whole content with the rebuilt lists.
        RhinoObject?[] existingObjects = definition.GetObjects() ?? [];
        foreach (RhinoObject? rhinoObject in existingObjects)
        {
            // Objects without geometry cannot be copied, so they are not carried into the rebuilt
            // definition.
            if (rhinoObject?.Geometry is null)
                continue;

            // Dropping tagged stoppers here is what makes insertion replace earlier stoppers
            // rather than accumulate them, and what makes an empty additions list a clear.
            if (IsStopperObject(rhinoObject))
                continue;

            // Geometry and attributes are duplicated so the new definition content does not share
            // instances with the objects being replaced.
            geometryList.Add(rhinoObject.Geometry!.Duplicate());
            attributesList.Add(rhinoObject.Attributes?.Duplicate() ?? new ObjectAttributes());
        }

        foreach (DefinitionObjectData item in additions ?? [])
        {
            if (item?.Geometry is null)
                continue;

            // New geometry is added as built; only the attributes are copied.
            geometryList.Add(item.Geometry);
            attributesList.Add(item.Attributes?.Duplicate() ?? new ObjectAttributes());
        }

        // A single call swaps the definition's content, so instances of it show the new stoppers
        // together.
        bool modified = doc.InstanceDefinitions.ModifyGeometry(
            definition.Index,
            geometryList,
            attributesList);

        if (!modified)
        {
            error = "Failed to update block definition geometry.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns TRUE for objects managed by this step.
    /// </summary>
    private static bool IsStopperObject(RhinoObject? rhinoObject)
    {
        if (rhinoObject?.Geometry is null)
            return false;

        string? source = rhinoObject.Attributes?.GetUserString("ObjectSourceKey");
        // Ordinal comparison: only the exact tag written by CreateStopperDefinitionObject matches.
        return "InsertStopperStep".Equals(source, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns TRUE for HEB profile objects managed by the HEB lashing workflow.
    /// </summary>
    private static bool IsHebObject(RhinoObject? rhinoObject)
    {
        if (rhinoObject?.Geometry is null)
            return false;

        string? source = rhinoObject.Attributes?.GetUserString("ObjectSourceKey");
        // Same exact-match rule as IsStopperObject, with the tag written by the HEB step.
        return "InsertHebStep".Equals(source, StringComparison.Ordinal);
    }

    /// <summary>
    /// Recursively finds frame geometries in a tower definition.
    /// </summary>
    private static void CollectFramesRecursive(
        InstanceDefinition? towerDefinition,
        Transform currentTransform,
        ICollection<FrameInfo> frames,
        HashSet<int>? visited = null)
    {
        if (towerDefinition is null || frames is null)
            return;

        // The first call starts a new set; recursive calls pass their own copy.
        visited ??= [];
        if (!visited.Add(towerDefinition.Index))
            return;

        RhinoObject?[] objects = towerDefinition.GetObjects() ?? [];
        foreach (RhinoObject? rhinoObject in objects)
        {
            if (rhinoObject is null)
                continue;

            // The attribute name is taken first and the object's own name only when the attribute
            // name is null.
            string objectName = rhinoObject.Attributes?.Name ?? rhinoObject.Name ?? string.Empty;
            if (IsFrameName(objectName))
            {
                // Frame boxes are expressed in the top tower definition's coordinates through the
                // accumulated transform, matching the space of the placed stoppers.
                BoundingBox boundingBox = Utils.RhinoObjectUtils.GetBoundingBoxInTargetCoordinates(
                    rhinoObject,
                    currentTransform,
                    skipTextEntity: false,
                    skipHidden: false);

                // Frames with an invalid box are skipped, so a frame that has no usable geometry
                // counts as missing.
                if (boundingBox.IsValid)
                    frames.Add(new FrameInfo(objectName, boundingBox));
            }

            // Only nested instances named exactly "MainCargoGeometry" are searched, with a
            // case-sensitive match, unlike the case-insensitive frame names.
            if (rhinoObject is InstanceObject instanceObject &&
                instanceObject.InstanceDefinition is not null &&
                "MainCargoGeometry".Equals(objectName))
            {
                Transform nextTransform = currentTransform * instanceObject.InstanceXform;
                // Passing a copy of visited limits cycle protection to the current path, so one
                // definition used under two different parents is searched once for each of them.
                CollectFramesRecursive(instanceObject.InstanceDefinition, nextTransform, frames, [.. visited]);
            }
        }
    }

    /// <summary>
    /// Treats aft and forward frame names as valid tower frames.
    /// </summary>
    private static bool IsFrameName(string objectName)
    {
        // Only the two exact names, ignoring case, count as frames; ResolveTowerFrames then tells
        // aft from forward by the same names.
        return string.Equals(objectName, "FrameAft", StringComparison.OrdinalIgnoreCase)
            || string.Equals(objectName, "FrameFwd", StringComparison.OrdinalIgnoreCase);
    }

    #endregion Methods
}
