/*
 * Adds chain lines to the block definitions of selected tower-section cargo, running from lashing
 * points on the tower down to a computed grid of floor ring points, or removes those lines when
 * both requested quantities are zero. For each distinct definition it finds the FrameAft and
 * FrameFwd boxes, the lashing blocks and HEB members tagged with other steps' source keys, and
 * assigns each item to the aft or fwd side by whichever frame center is nearer; it then derives a
 * floor Z. Fixed tables for the sliding and tipping quantities pair a top point name with a ring
 * number. These become keys like "aft:LashingPoint_1a" and "aft_14", and all of them must resolve
 * before any geometry is written. Writing rebuilds the whole definition, drops objects tagged with
 * this step's source key and appends the new lines, so running the step again replaces earlier
 * chains instead of stacking them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.LayerDto;
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Logger = NorvoDex.Rhino.Utils.Logger;

namespace NorvoDex.Rhino.Workflows.Lashing.Steps;

internal sealed class TowerSectionInsertChainsStep : ICargoLashingWorkflowStep
{
    /// <summary>
    /// Side tags are used both as the prefix of tower lashing point keys ("aft:...") and as the
    /// prefix of floor ring point names ("aft_01"), so both lookups line up per side.
    /// </summary>
    private const string SideAft = "aft";
    private const string SideFwd = "fwd";

    private const string LashingPointNamePrefix = "LashingPoint_";
    /// <summary>
    /// Block object names must start with this, compared case-insensitively; the single letter
    /// after the last underscore becomes the point suffix.
    /// </summary>
    private const string LashingBlockNamePrefix = "LashingBlock_LashingPoint_";
    /// <summary>
    /// Child point names searched for inside each lashing block. The block's suffix is appended, so
    /// "LashingPoint_1" in a block ending "_b" becomes "LashingPoint_1b".
    /// </summary>
    private const string LashingPoint1Name = "LashingPoint_1";
    private const string LashingPoint2Name = "LashingPoint_2";

    /// <summary>
    /// Floor ring layout in document units: the inner ring line sits this far outboard of the
    /// merged frame box, the outer line a further DeckRingOuterLineExtraOffset beyond it, and each
    /// ring row lies DeckRingPointStepSpacing times a DeckRingSteps value off the frame's Y center.
    /// </summary>
    private const double DeckRingInnerLineOffsetFromGeometry = 500;
    private const double DeckRingPointStepSpacing = 250;
    private const double DeckRingOuterLineExtraOffset = 1000;
    /// <summary>
    /// Largest allowed gap between the aft and fwd HEB bottom Z values before the floor level is
    /// rejected.
    /// </summary>
    private const double HebDeckLevelTolerance = 0.001;
    /// <summary>
    /// When true, UpsertChainsOnDefinition also writes a point and a text dot for every tower and
    /// floor point into the definition.
    /// </summary>
    private static readonly bool ShowDebugPoints = false;
    /// <summary>
    /// Added to the X, Y and Z of each debug point to place its text dot.
    /// </summary>
    private const double DebugPointLabelOffset = 15;

    /// <summary>
    /// Execute accepts only these sliding or tipping counts, and each value is a key in all three
    /// endpoint tables below.
    /// </summary>
    private static readonly IReadOnlyList<int> SupportedChainQuantities = [0, 2, 4, 6, 8];
    /// <summary>
    /// Ring row multipliers. With a spacing of 250 they give Y offsets of 1250, 1500, 1750 and
    /// 2000, and four points per row make 16 points per side, numbered 01 to 16.
    /// </summary>
    private static readonly double[] DeckRingSteps = [5, 6, 7, 8];

    /// <summary>
    /// Sliding chains by quantity, applied once per side, so quantity q yields 2q chains. Every
    /// ring number here (1, 2, 5, 6, 9, 10, 13, 14) lies on the outer line, odd at +Y and even at
    /// -Y. Example: for 2, aft gets LashingPoint_1a to aft_14 (outer, Y-2000) and LashingPoint_1b
    /// to aft_13 (outer, Y+2000).
    /// </summary>
    private static readonly IReadOnlyDictionary<int, IReadOnlyList<ChainEndpointSpec>> SlidingEndpointConfig = new Dictionary<int, IReadOnlyList<ChainEndpointSpec>>
    {
        [0] = Array.Empty<ChainEndpointSpec>(),
        [2] = new[]
        {
            new ChainEndpointSpec("LashingPoint_1a", 14),
            new ChainEndpointSpec("LashingPoint_1b", 13)
        },
        [4] = new[]
        {
            new ChainEndpointSpec("LashingPoint_1a", 14),
            new ChainEndpointSpec("LashingPoint_2a", 10),
            new ChainEndpointSpec("LashingPoint_1b", 13),
            new ChainEndpointSpec("LashingPoint_2b", 9)
        },
        [6] = new[]
        {
            new ChainEndpointSpec("LashingPoint_1a", 10),
            new ChainEndpointSpec("LashingPoint_2a", 6),
            new ChainEndpointSpec("LashingPoint_1b", 9),
            new ChainEndpointSpec("LashingPoint_2b", 5),
            new ChainEndpointSpec("LashingPoint_2c", 14),
            new ChainEndpointSpec("LashingPoint_2d", 13)
        },
        [8] = new[]
        {
            new ChainEndpointSpec("LashingPoint_1a", 6),
            new ChainEndpointSpec("LashingPoint_2a", 2),
            new ChainEndpointSpec("LashingPoint_1c", 14),
            new ChainEndpointSpec("LashingPoint_2c", 10),
            new ChainEndpointSpec("LashingPoint_1b", 5),
            new ChainEndpointSpec("LashingPoint_2b", 1),
            new ChainEndpointSpec("LashingPoint_1d", 13),
            new ChainEndpointSpec("LashingPoint_2d", 9)
        }
    };

    /// <summary>
    /// Tipping chains to the inner line on the -Y side (rings 4, 8, 12, 16). Quantity q holds q/2
    /// specs, and one top point can anchor two chains, as LashingPoint_2b does for 6 and 8.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, IReadOnlyList<ChainEndpointSpec>> TippingBLineConfig = new Dictionary<int, IReadOnlyList<ChainEndpointSpec>>
    {
        [0] = Array.Empty<ChainEndpointSpec>(),
        [2] = new[]
        {
            new ChainEndpointSpec("LashingPoint_2b", 16)
        },
        [4] = new[]
        {
            new ChainEndpointSpec("LashingPoint_2b", 16),
            new ChainEndpointSpec("LashingPoint_1b", 12)
        },
        [6] = new[]
        {
            new ChainEndpointSpec("LashingPoint_2b", 16),
            new ChainEndpointSpec("LashingPoint_2b", 12),
            new ChainEndpointSpec("LashingPoint_1b", 8)
        },
        [8] = new[]
        {
            new ChainEndpointSpec("LashingPoint_2b", 16),
            new ChainEndpointSpec("LashingPoint_2b", 12),
            new ChainEndpointSpec("LashingPoint_1b", 8),
            new ChainEndpointSpec("LashingPoint_1b", 4)
        }
    };

    /// <summary>
    /// Counterpart of TippingBLineConfig on the +Y inner line (rings 3, 7, 11, 15). Both tipping
    /// tables are applied to both sides, so tipping quantity q also yields 2q chains, and no
    /// tipping ring number overlaps a sliding one.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, IReadOnlyList<ChainEndpointSpec>> TippingALineConfig = new Dictionary<int, IReadOnlyList<ChainEndpointSpec>>
    {
        [0] = Array.Empty<ChainEndpointSpec>(),
        [2] = new[]
        {
            new ChainEndpointSpec("LashingPoint_2a", 15)
        },
        [4] = new[]
        {
            new ChainEndpointSpec("LashingPoint_2a", 15),
            new ChainEndpointSpec("LashingPoint_1a", 11)
        },
        [6] = new[]
        {
            new ChainEndpointSpec("LashingPoint_2a", 15),
            new ChainEndpointSpec("LashingPoint_2a", 11),
            new ChainEndpointSpec("LashingPoint_1a", 7)
        },
        [8] = new[]
        {
            new ChainEndpointSpec("LashingPoint_2a", 15),
            new ChainEndpointSpec("LashingPoint_2a", 11),
            new ChainEndpointSpec("LashingPoint_1a", 7),
            new ChainEndpointSpec("LashingPoint_1a", 3)
        }
    };

    /// <summary>
    /// The same text is the ObjectSourceKey value that marks every object this step writes.
    /// </summary>
    public string Name => "InsertChainsStep";

    /// <summary>
    /// Reads the sliding quantity from state key "SelectedChainQuantityX" and the tipping quantity
    /// from "SelectedChainQuantityI". Both must be in SupportedChainQuantities. Example: sliding 4
    /// and tipping 2 on one definition report 2*(4+2) = 12 chains, because any unresolved pair
    /// fails instead of being skipped.
    /// </summary>
    public CargoLashingStepResult Execute(CargoLashingWorkflowContext context)
    {
        var selectedTowerInstances = ResolveTowerInstances(context);
        if (selectedTowerInstances.Count == 0)
        {
            return CargoLashingStepResult.Fail("No tower section instances were selected for chain insertion.");
        }

        var slidingQuantity = ResolveChainQuantity(context, "SelectedChainQuantityX");
        var tippingQuantity = ResolveChainQuantity(context, "SelectedChainQuantityI");
        if (!SupportedChainQuantities.Contains(slidingQuantity))
        {
            return CargoLashingStepResult.Fail($"Sliding chain quantity '{slidingQuantity}' is invalid.");
        }

        if (!SupportedChainQuantities.Contains(tippingQuantity))
        {
            return CargoLashingStepResult.Fail($"Tipping chain quantity '{tippingQuantity}' is invalid.");
        }

        // With nothing requested, existing chains are removed. Sending zero quantities through
        // UpsertChainsOnDefinition would instead fail with "No valid chain pairs", because the
        // config list would be empty.
        var chainsEmpty = slidingQuantity == 0 && tippingQuantity == 0;
        var applyResult = chainsEmpty
            ? ClearChainsOnTowerDefinitions(context.Doc, selectedTowerInstances)
            : ApplyChainsOnTowerDefinitions(context.Doc, selectedTowerInstances, context.LayerContext, slidingQuantity, tippingQuantity);

        if (!applyResult.Success)
        {
            return CargoLashingStepResult.Fail(applyResult.Error);
        }

        if (chainsEmpty)
        {
            return CargoLashingStepResult.Ok($"Cleared chain object(s) on {applyResult.UpdatedDefinitionCount} tower definition(s).");
        }

        return CargoLashingStepResult.Ok(
            $"Inserted {applyResult.ChainLineCount} chain(s) on {applyResult.UpdatedDefinitionCount} tower definition(s).");
    }

    /// <summary>
    /// Keeps only targets that the cargo service classifies as TowerSection; other selected cargo
    /// is dropped without a message.
    /// </summary>
    private static List<InstanceObject> ResolveTowerInstances(CargoLashingWorkflowContext context)
    {
        return context.ValidateTargetInstances()
            .Where(item => context.CargoService.IsValidCargoByType(context.Doc, item, CargoType.TowerSection))
            .ToList();
    }

    /// <summary>
    /// Falls back to 0 when TryGetState returns false, which Execute treats the same as an explicit
    /// zero.
    /// </summary>
    private static int ResolveChainQuantity(CargoLashingWorkflowContext context, string key)
    {
        return context.TryGetState(key, out int quantity) ? quantity : 0;
    }

    /// <summary>
    /// Several selected instances can share one block definition. The index set makes each
    /// definition rebuilt once, and because a definition edit changes every instance placed from
    /// it, the count reports definitions, not instances. Instances without a definition are
    /// skipped, and the first failing definition stops the loop with its name in the message.
    /// </summary>
    private static (bool Success, string? Error, int UpdatedDefinitionCount, int ChainLineCount) ApplyChainsOnTowerDefinitions(
        RhinoDoc doc,
        IReadOnlyList<InstanceObject> towers,
        LashingContext lashingLayerContext,
        int slidingChainQuantity,
        int tippingChainQuantity)
    {
        var seenDefinitions = new HashSet<int>();
        var updatedDefinitionCount = 0;
        var chainLines = 0;

        foreach (var tower in towers)
        {
            var towerDefinition = tower.InstanceDefinition;
            if (towerDefinition is null || !seenDefinitions.Add(towerDefinition.Index))
            {
                continue;
            }

            var upsertResult = UpsertChainsOnDefinition(
                doc,
                towerDefinition,
                lashingLayerContext,
                slidingChainQuantity,
                tippingChainQuantity);

            if (!upsertResult.Success)
            {
                return (false, $"Tower definition '{towerDefinition.Name}': {upsertResult.Error}", 0, 0);
            }

            updatedDefinitionCount++;
            chainLines += upsertResult.LineCount;
        }

        return (true, null, updatedDefinitionCount, chainLines);
    }

    /// <summary>
    /// Uses the same per-definition dedup as ApplyChainsOnTowerDefinitions but passes no additions,
    /// so TryReplaceDefinitionGeometry only drops this step's tagged objects and keeps everything
    /// else.
    /// </summary>
    private static (bool Success, string? Error, int UpdatedDefinitionCount, int ChainLineCount) ClearChainsOnTowerDefinitions(RhinoDoc doc, IReadOnlyList<InstanceObject> towers)
    {
        var seenDefinitions = new HashSet<int>();
        var updatedDefinitionCount = 0;

        foreach (var tower in towers)
        {
            var towerDefinition = tower.InstanceDefinition;
            if (towerDefinition is null || !seenDefinitions.Add(towerDefinition.Index))
            {
                continue;
            }

            if (!TryReplaceDefinitionGeometry(doc, towerDefinition, Array.Empty<DefinitionObjectData>(), out var error))
            {
                return (false, $"Tower definition '{towerDefinition.Name}': {error}", 0, 0);
            }
            updatedDefinitionCount++;
        }
        return (true, null, updatedDefinitionCount, 0);
    }

    /// <summary>
    /// Order matters here. Frames are needed to sort lashing points and HEB boxes by side, HEB
    /// boxes feed both the floor Z and the ring line positions, and every requested pair must
    /// resolve before the definition is touched, so an early return leaves the definition
    /// unchanged. The returned count is the number of valid pairs, with debug markers excluded.
    /// </summary>
    private static (bool Success, string? Error, int LineCount) UpsertChainsOnDefinition(
        RhinoDoc doc,
        InstanceDefinition towerDefinition,
        LashingContext lashingLayerContext,
        int slidingChainQuantity,
        int tippingChainQuantity)
    {
        var (frameAftInfo, frameFwdInfo) = ResolveTowerFrames(towerDefinition);
        if (frameAftInfo is null || frameFwdInfo is null)
        {
            return (false, "Could not find frame geometry of tower section!", 0);
        }
        var towerLashingPointResolution = ResolveTowerLashingPoints(towerDefinition, frameAftInfo.BoundingBox, frameFwdInfo.BoundingBox);
        var towerLashingPoints = towerLashingPointResolution.Points;
        if (towerLashingPoints.Count == 0)
        {
            return (false, "Could not find tower lashing points for chains.", 0);
        }

        // Any duplicate aborts the step, even one whose key no requested table entry uses.
        if (towerLashingPointResolution.DuplicateKeys.Count > 0)
        {
            return (false, "Duplicate tower lashing point key(s) found!", 0);
        }

        var (aftHebReferenceBoundingBox, fwdHebReferenceBoundingBox) = ResolveHebReferenceBoxesByFrame(
            towerDefinition,
            frameAftInfo.BoundingBox,
            frameFwdInfo.BoundingBox);
        if (!TryResolveDeckLevelZ(frameAftInfo, aftHebReferenceBoundingBox, fwdHebReferenceBoundingBox, out var deckLevelZ, out var deckLevelError))
        {
            return (false, deckLevelError ?? "Could not resolve tower floor level for chain placement.", 0);
        }
        var deckRingPoints = BuildDeckRingPoints(frameAftInfo, frameFwdInfo, deckLevelZ, aftHebReferenceBoundingBox, fwdHebReferenceBoundingBox);
        if (deckRingPoints.Count == 0)
        {
            return (false, "Could not compute floor chain points.", 0);
        }

        var pairConfigs = BuildLashingPairConfigs(slidingChainQuantity, tippingChainQuantity);
        var chainPairResolution = ResolveValidLashingPairs(pairConfigs, towerLashingPoints, deckRingPoints);
        if (chainPairResolution.HasErrors)
        {
            return (false, BuildChainPairResolutionError(chainPairResolution), 0);
        }

        if (chainPairResolution.ValidPairs.Count == 0)
        {
            return (false, "No valid chain pairs were generated from tower geometry.", 0);
        }

        var additions = BuildChainDefinitionObjects(chainPairResolution.ValidPairs, lashingPointLayerContext: lashingLayerContext);
        if (ShowDebugPoints)
        {
            AddDebugPointAnnotations(additions, towerLashingPoints, deckRingPoints);
        }

        if (!TryReplaceDefinitionGeometry(doc, towerDefinition, additions, out var replaceError))
        {
            return (false, replaceError, 0);
        }

        return (true, null, chainPairResolution.ValidPairs.Count);
    }

    /// <summary>
    /// Collects every FrameAft or FrameFwd box in tower coordinates and keeps the first of each
    /// name (case-insensitive), in the depth-first object order of CollectFramesRecursive.
    /// </summary>
    private static (FrameInfo? Aft, FrameInfo? Fwd) ResolveTowerFrames(InstanceDefinition towerDefinition)
    {
        var frames = new List<FrameInfo>();
        CollectFramesRecursive(towerDefinition, Transform.Identity, frames);

        var aft = frames.FirstOrDefault(frame => string.Equals(frame.Name, "FrameAft", StringComparison.OrdinalIgnoreCase));
        var fwd = frames.FirstOrDefault(frame => string.Equals(frame.Name, "FrameFwd", StringComparison.OrdinalIgnoreCase));

        return (aft, fwd);
    }

    /// <summary>
    /// Identifies HEB members only by the exact, case-sensitive ObjectSourceKey "InsertHebStep",
    /// not by name or shape; objects without geometry never match.
    /// </summary>
    private static bool IsHebObject(RhinoObject rhinoObject)
    {
        if (rhinoObject?.Geometry is null)
        {
            return false;
        }

        var sourceStepKey = rhinoObject.Attributes?.GetUserString("ObjectSourceKey");
        return "InsertHebStep".Equals(sourceStepKey, StringComparison.Ordinal);
    }

    /// <summary>
    /// Each HEB box joins whichever frame center is nearer, with ties going aft, and boxes on the
    /// same side are unioned. Example: with the aft center at X=0 and the fwd center at X=10000, an
    /// HEB centered at X=4000 joins aft. A side with no HEB comes back null.
    /// </summary>
    private static (BoundingBox? HebAft, BoundingBox? HebFwd) ResolveHebReferenceBoxesByFrame(
        InstanceDefinition towerDefinition,
        BoundingBox aftFrameBoundingBox,
        BoundingBox fwdFrameBoundingBox)
    {
        var hebBoxes = new List<BoundingBox>();
        CollectHebBoundingBoxesRecursive(towerDefinition, Transform.Identity, hebBoxes, new HashSet<int>());

        if (hebBoxes.Count == 0)
        {
            return (null, null);
        }

        var aftReferenceCenter = aftFrameBoundingBox.Center;
        var fwdReferenceCenter = fwdFrameBoundingBox.Center;
        // The first box of a side replaces BoundingBox.Empty instead of being unioned with it; the
        // has-flags track whether that has happened yet.
        var mergedAftHebBoundingBox = BoundingBox.Empty;
        var mergedFwdHebBoundingBox = BoundingBox.Empty;
        var hasAftHeb = false;
        var hasFwdHeb = false;

        foreach (var hebBoundingBox in hebBoxes)
        {
            var distanceToAft = hebBoundingBox.Center.DistanceTo(aftReferenceCenter);
            var distanceToFwd = hebBoundingBox.Center.DistanceTo(fwdReferenceCenter);
            if (distanceToAft <= distanceToFwd)
            {
                if (hasAftHeb)
                {
                    mergedAftHebBoundingBox.Union(hebBoundingBox);
                }
                else
                {
                    mergedAftHebBoundingBox = hebBoundingBox;
                }

                hasAftHeb = true;
                continue;
            }

            if (hasFwdHeb)
            {
                mergedFwdHebBoundingBox.Union(hebBoundingBox);
            }
            else
            {
                mergedFwdHebBoundingBox = hebBoundingBox;
            }

            hasFwdHeb = true;
        }

        return (hasAftHeb ? mergedAftHebBoundingBox : null, hasFwdHeb ? mergedFwdHebBoundingBox : null);
    }

    /// <summary>
    /// Uses HEB bottoms only when both sides have a valid HEB box, and then they must agree within
    /// HebDeckLevelTolerance, with the midpoint used. Example: aft 100.0 and fwd 100.0005 differ by
    /// 0.0005 and give 100.00025, while a gap of 0.002 fails. With HEB on one side or none, the aft
    /// frame's minimum Z is used and a lone HEB box has no effect on Z.
    /// </summary>
    private static bool TryResolveDeckLevelZ(
        FrameInfo aftFrame,
        BoundingBox? aftHebBoundingBox,
        BoundingBox? fwdHebBoundingBox,
        out double deckLevelZ,
        out string? error)
    {
        deckLevelZ = 0;
        error = null;

        var hasAftHeb = aftHebBoundingBox.HasValue && aftHebBoundingBox.Value.IsValid;
        var hasFwdHeb = fwdHebBoundingBox.HasValue && fwdHebBoundingBox.Value.IsValid;
        if (hasAftHeb && hasFwdHeb)
        {
            var aftDeckLevelZ = aftHebBoundingBox!.Value.Min.Z;
            var fwdDeckLevelZ = fwdHebBoundingBox!.Value.Min.Z;
            if (!IsSameDeckLevel(aftDeckLevelZ, fwdDeckLevelZ))
            {
                error = $"HEB bottom levels are inconsistent. Aft={aftDeckLevelZ:0.###}, Fwd={fwdDeckLevelZ:0.###}.";
                return false;
            }

            deckLevelZ = (aftDeckLevelZ + fwdDeckLevelZ) * 0.5;
            Logger.Debug($"Valid z floor level when heb exist: {deckLevelZ}");
            return true;
        }
        else if (aftFrame is not null && aftFrame.BoundingBox.IsValid)
        {
            deckLevelZ = aftFrame.BoundingBox.Min.Z;
            Logger.Debug($"Valid z floor level of frame min z: {deckLevelZ}");
            return true;
        }

        error = "Could not resolve tower floor level for chain placement.";
        return false;
    }

    private static bool IsSameDeckLevel(double firstZ, double secondZ)
    {
        return Math.Abs(firstZ - secondZ) <= HebDeckLevelTolerance;
    }

    /// <summary>
    /// Walks the definition and its nested instances depth-first and brings each HEB box into
    /// root-definition coordinates. visited is copied for each nested call, so it only guards the
    /// current ancestor chain against cyclic nesting. A definition placed by two sibling instances
    /// is walked twice, and its HEB boxes are added once per placement.
    /// </summary>
    private static void CollectHebBoundingBoxesRecursive(
        InstanceDefinition? definition,
        Transform definitionToRoot,
        ICollection<BoundingBox> hebBoxes,
        ISet<int> visited)
    {
        if (definition is null || hebBoxes is null || !visited.Add(definition.Index))
        {
            return;
        }

        foreach (var rhinoObject in definition.GetObjects() ?? [])
        {
            if (rhinoObject is null)
            {
                continue;
            }

            // An HEB object that is itself an instance is both measured here and descended into
            // below.
            if (IsHebObject(rhinoObject))
            {
                var hebBoundingBox = RhinoObjectUtils.GetBoundingBoxInTargetCoordinates(
                    rhinoObject,
                    definitionToRoot,
                    skipTextEntity: false,
                    skipHidden: false);

                if (hebBoundingBox.IsValid)
                {
                    hebBoxes.Add(hebBoundingBox);
                }
            }

            if (rhinoObject is not InstanceObject nestedInstance || nestedInstance.InstanceDefinition is null)
            {
                continue;
            }

            // The parent transform goes on the left. The nested placement maps child coordinates
            // into this definition, and definitionToRoot then maps them on into the root.
            var nestedTransform = definitionToRoot * nestedInstance.InstanceXform;
            CollectHebBoundingBoxesRecursive(
                nestedInstance.InstanceDefinition,
                nestedTransform,
                hebBoxes,
                new HashSet<int>(visited));
        }
    }

    /// <summary>
    /// Assigns each collected point to the nearer frame center, with ties going aft, and keys it
    /// "side:name", such as "fwd:LashingPoint_2b". Keys compare case-insensitively. A repeated key
    /// keeps the first point and is recorded so the caller can fail.
    /// </summary>
    private static LashingPointResolution ResolveTowerLashingPoints(
        InstanceDefinition towerDefinition,
        BoundingBox aftFrameBoundingBox,
        BoundingBox fwdFrameBoundingBox)
    {
        var towerLashingPoints = new List<NamedPoint>();
        CollectTowerLashingPoints(towerDefinition, towerLashingPoints);
        Logger.Debug($"Total lashing points for tower: {towerLashingPoints.Count}.");
        if (towerLashingPoints.Count == 0)
        {
            return new LashingPointResolution(new Dictionary<string, Point3d>(StringComparer.OrdinalIgnoreCase), Array.Empty<string>());
        }

        var points = new Dictionary<string, Point3d>(StringComparer.OrdinalIgnoreCase);
        var duplicateKeys = new List<string>();
        var aftReferenceCenter = aftFrameBoundingBox.Center;
        var fwdReferenceCenter = fwdFrameBoundingBox.Center;

        foreach (var lashingPoint in towerLashingPoints)
        {
            var distanceToReferenceAft = lashingPoint.Point.DistanceTo(aftReferenceCenter);
            var distanceToReferenceFwd = lashingPoint.Point.DistanceTo(fwdReferenceCenter);
            var frameSide = distanceToReferenceAft <= distanceToReferenceFwd ? SideAft : SideFwd;
            var key = BuildTowerLashingPointKey(frameSide, lashingPoint.Name);
            Logger.Debug($"Key name {key}, value {lashingPoint.Point}");

            if (points.ContainsKey(key))
            {
                duplicateKeys.Add(key);
                Logger.Warn($"Duplicate tower lashing point key '{key}' was found.", true);
                continue;
            }

            points.Add(key, lashingPoint.Point);
        }

        return new LashingPointResolution(points, duplicateKeys);
    }

    /// <summary>
    /// Only top-level instances of the tower definition are examined as lashing blocks, and their
    /// child points are then searched for recursively. A block missing either child point
    /// contributes neither point.
    /// </summary>
    private static void CollectTowerLashingPoints(
        InstanceDefinition? towerDefinition,
        ICollection<NamedPoint> collector)
    {
        // Each lashing block instance yields two points, LashingPoint_1 and LashingPoint_2, named with the block's suffix.
        var towerObjects = towerDefinition?.GetObjects() ?? [];
        foreach (var towerObject in towerObjects)
        {
            if (towerObject is not InstanceObject lashingBlockInstance)
            {
                continue;
            }

            if (!IsLashingBlockObject(lashingBlockInstance))
            {
                continue;
            }

            var lashingBlockObjectName = lashingBlockInstance.Attributes?.Name ?? lashingBlockInstance.Name;
            if (!TryParseLashingBlockSuffix(lashingBlockObjectName, out var suffix))
            {
                // Ignore blocks without a single-letter suffix.
                continue;
            }

            // Resolve point names from child points inside this block instance.
            if (!TryResolveLashingPointFromBlockInstance(lashingBlockInstance, LashingPoint1Name, out var sourcePointOne))
            {
                continue;
            }

            if (!TryResolveLashingPointFromBlockInstance(lashingBlockInstance, LashingPoint2Name, out var sourcePointTwo))
            {
                continue;
            }

            // The suffix is already lower-cased, so blocks ending "_A" and "_a" on the same side
            // produce the same key and are reported as duplicates.
            var normalizedPointOneName = LashingPoint1Name + suffix;
            collector.Add(new NamedPoint(normalizedPointOneName, sourcePointOne));

            var normalizedPointTwoName = LashingPoint2Name + suffix;
            collector.Add(new NamedPoint(normalizedPointTwoName, sourcePointTwo));
        }
    }

    private static bool IsLashingBlockObject(RhinoObject rhinoObject)
    {
        if (rhinoObject is not InstanceObject)
        {
            return false;
        }

        var sourceStepKey = rhinoObject.Attributes?.GetUserString("ObjectSourceKey");
        return "CreateLashingPointsStep".Equals(sourceStepKey, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the named point in tower-definition coordinates; the block's own placement transform
    /// seeds the recursive search.
    /// </summary>
    private static bool TryResolveLashingPointFromBlockInstance(
        InstanceObject lashingBlockInstance,
        string expectedPointName,
        out Point3d point)
    {
        point = Point3d.Unset;
        if (lashingBlockInstance?.InstanceDefinition is null)
        {
            return false;
        }

        return TryFindPointRecursive(
            lashingBlockInstance.InstanceDefinition,
            lashingBlockInstance.InstanceXform,
            expectedPointName,
            out point,
            new HashSet<int>());
    }

    /// <summary>
    /// Searches depth-first in object order, and the first Point geometry whose name matches
    /// case-insensitively wins. A nested instance listed earlier is searched before a direct point
    /// listed later. As in the HEB walk, visited is copied for each branch and only blocks cycles.
    /// </summary>
    private static bool TryFindPointRecursive(
        InstanceDefinition? definition,
        Transform definitionToRoot,
        string expectedPointName,
        out Point3d point,
        ISet<int> visited)
    {
        point = Point3d.Unset;
        if (definition is null || !visited.Add(definition.Index))
        {
            return false;
        }

        var definitionObjects = definition.GetObjects() ?? [];
        foreach (var rhinoObject in definitionObjects)
        {
            if (rhinoObject?.Geometry is Point definitionPoint
                && expectedPointName.Equals(rhinoObject.Attributes?.Name ?? rhinoObject.Name ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                point = definitionPoint.Location;
                // Point3d is a struct, so only the local copy is transformed; the definition's
                // point object is left as it was.
                point.Transform(definitionToRoot);
                return true;
            }

            if (rhinoObject is not InstanceObject nestedInstance || nestedInstance.InstanceDefinition is null)
            {
                continue;
            }

            var nestedTransform = definitionToRoot * nestedInstance.InstanceXform;
            if (TryFindPointRecursive(
                    nestedInstance.InstanceDefinition,
                    nestedTransform,
                    expectedPointName,
                    out point,
                    new HashSet<int>(visited)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Example: " LashingBlock_LashingPoint_B " is trimmed, passes the prefix check, and splits on
    /// '_' into LashingBlock, LashingPoint, B, giving suffix "b". A last part like "12" or "Bx" is
    /// rejected, and so is the bare prefix, whose last part is "LashingPoint".
    /// </summary>
    private static bool TryParseLashingBlockSuffix(string? blockObjectName, out string? suffix)
    {
        suffix = null;
        if (string.IsNullOrWhiteSpace(blockObjectName))
        {
            return false;
        }

        var normalized = blockObjectName.Trim();
        if (!normalized.StartsWith(LashingBlockNamePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var parts = normalized.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return false;
        }

        // Only the text after the last underscore counts, so any extra segments between the prefix
        // and the letter are ignored.
        var lastPart = parts[^1];
        if (lastPart.Length != 1 || !char.IsLetter(lastPart[0]))
        {
            return false;
        }

        suffix = char.ToLowerInvariant(lastPart[0]).ToString();
        return true;
    }

    /// <summary>
    /// Builds up to 32 named floor points, "aft_01" to "aft_16" and "fwd_01" to "fwd_16", all at
    /// the same Z. Each side's lines are placed against the union of its frame box and HEB box, so
    /// HEB members that reach beyond a frame push the rings outward.
    /// </summary>
    private static Dictionary<string, Point3d> BuildDeckRingPoints(
        FrameInfo frameAftInfo,
        FrameInfo frameFwdInfo,
        double dringZLevel,
        BoundingBox? aftHebReferenceBox,
        BoundingBox? fwdHebReferenceBox)
    {
        var points = new Dictionary<string, Point3d>(StringComparer.OrdinalIgnoreCase);

        var aftFrameReferenceBox = MergeFrameAndHebBoundingBox(frameAftInfo.BoundingBox, aftHebReferenceBox);
        var fwdFrameReferenceBox = MergeFrameAndHebBoundingBox(frameFwdInfo.BoundingBox, fwdHebReferenceBox);

        foreach (var point in BuildDRingPointsForFrame(aftFrameReferenceBox, SideAft, dringZLevel))
        {
            points[point.Name] = point.Point;
        }

        foreach (var point in BuildDRingPointsForFrame(fwdFrameReferenceBox, SideFwd, dringZLevel))
        {
            points[point.Name] = point.Point;
        }

        return points;
    }

    /// <summary>
    /// An invalid frame box is returned unchanged, so BuildDRingPointsForFrame yields no points for
    /// that side; an HEB box on its own never sets ring positions.
    /// </summary>
    private static BoundingBox MergeFrameAndHebBoundingBox(BoundingBox frameBoundingBox, BoundingBox? hebBoundingBox)
    {
        if (!frameBoundingBox.IsValid)
        {
            return frameBoundingBox;
        }

        var mergedBoundingBox = frameBoundingBox;
        if (hebBoundingBox is not null && hebBoundingBox.Value.IsValid)
        {
            mergedBoundingBox.Union(hebBoundingBox.Value);
        }

        return mergedBoundingBox;
    }

    /// <summary>
    /// Places points outboard of the frame. "fwd" uses MaxX and moves toward +X, any other prefix
    /// uses MinX and moves toward -X, Y is centered on the box, and Z is the given floor level.
    /// Example: a fwd box with X 0..200 and center Y 0 gives an inner line at X=700 and an outer
    /// line at X=1700, so fwd_01=(1700,1250), fwd_04=(700,-1250), fwd_13=(1700,2000) and
    /// fwd_16=(700,-2000).
    /// </summary>
    private static IReadOnlyList<NamedPoint> BuildDRingPointsForFrame(BoundingBox frameBBox, string framePrefix, double deckLevelZ)
    {
        if (!frameBBox.IsValid)
        {
            return Array.Empty<NamedPoint>();
        }

        var frameMinX = frameBBox.Min.X;
        var frameMaxX = frameBBox.Max.X;
        var frameY = frameBBox.Center.Y;
        var pointCenterDirection = string.Equals(framePrefix, SideFwd)
            ? 1.0d
            : -1.0d;

        var innerGeometryX = pointCenterDirection > 0.0d
            ? frameMaxX
            : frameMinX;
        var innerLineX = innerGeometryX + (pointCenterDirection * DeckRingInnerLineOffsetFromGeometry);
        var outerLineX = innerLineX + (pointCenterDirection * DeckRingOuterLineExtraOffset);

        var result = new List<NamedPoint>(16);
        var index = 1;

        foreach (var step in DeckRingSteps)
        {
            var verticalOffset = step * DeckRingPointStepSpacing;

            // Outer line first, then inner line, each on both sides of the frame center.
            AddDRingPoint(new Point3d(outerLineX, frameY + verticalOffset, deckLevelZ), result, framePrefix, ref index);
            AddDRingPoint(new Point3d(outerLineX, frameY - verticalOffset, deckLevelZ), result, framePrefix, ref index);
            AddDRingPoint(new Point3d(innerLineX, frameY + verticalOffset, deckLevelZ), result, framePrefix, ref index);
            AddDRingPoint(new Point3d(innerLineX, frameY - verticalOffset, deckLevelZ), result, framePrefix, ref index);
        }

        return result;
    }

    /// <summary>
    /// The resulting order is sliding aft, sliding fwd, then tipping aft B line, aft A line, fwd A
    /// line and fwd B line. This order sets the order in which chains are appended to the
    /// definition.
    /// </summary>
    private static IReadOnlyList<LashingPairConfig> BuildLashingPairConfigs(
        int slidingChainQuantity,
        int tippingChainQuantity)
    {
        var pairConfigs = new List<LashingPairConfig>();

        // First do the sliding config:
        AddSlidingPairConfigsForBothSides(pairConfigs, SlidingEndpointConfig, slidingChainQuantity);

        // Then do the tipping config:
        AddTippingPairConfigsForTowerSides(pairConfigs, tippingChainQuantity);

        return pairConfigs;
    }

    /// <summary>
    /// A missing table or an unknown quantity adds nothing; Execute has already limited the
    /// quantity to the table keys.
    /// </summary>
    private static void AddSlidingPairConfigsForBothSides(
        ICollection<LashingPairConfig> pairConfigs,
        IReadOnlyDictionary<int, IReadOnlyList<ChainEndpointSpec>> endpointSpecsByQuantity,
        int quantity)
    {
        if (pairConfigs is null ||
            endpointSpecsByQuantity is null ||
            !endpointSpecsByQuantity.TryGetValue(quantity, out var endpointSpecs))
        {
            return;
        }

        AddPairConfigsForTowerSide(pairConfigs, SideAft, endpointSpecs);
        AddPairConfigsForTowerSide(pairConfigs, SideFwd, endpointSpecs);
    }

    /// <summary>
    /// A failed lookup leaves the spec list null, which AddPairConfigsForTowerSide treats as empty.
    /// </summary>
    private static void AddTippingPairConfigsForTowerSides(
        ICollection<LashingPairConfig> pairConfigs,
        int quantity)
    {
        if (pairConfigs is null)
        {
            return;
        }

        TippingBLineConfig.TryGetValue(quantity, out var bLineEndpointSpecs);
        TippingALineConfig.TryGetValue(quantity, out var aLineEndpointSpecs);

        AddPairConfigsForTowerSide(pairConfigs, SideAft, bLineEndpointSpecs);
        AddPairConfigsForTowerSide(pairConfigs, SideAft, aLineEndpointSpecs);
        AddPairConfigsForTowerSide(pairConfigs, SideFwd, aLineEndpointSpecs);
        AddPairConfigsForTowerSide(pairConfigs, SideFwd, bLineEndpointSpecs);
    }

    private static void AddPairConfigsForTowerSide(
        ICollection<LashingPairConfig> pairConfigs,
        string sideName,
        IEnumerable<ChainEndpointSpec>? endpointSpecs)
    {
        if (pairConfigs is null || string.IsNullOrWhiteSpace(sideName))
        {
            return;
        }

        foreach (var endpointSpec in endpointSpecs ?? Array.Empty<ChainEndpointSpec>())
        {
            pairConfigs.Add(CreateLashingPairConfig(sideName, endpointSpec));
        }
    }

    /// <summary>
    /// Example: side "aft" with spec ("LashingPoint_1a", 14) gives top key "aft:LashingPoint_1a"
    /// and floor name "aft_14". These match the keys built by ResolveTowerLashingPoints and
    /// AddDRingPoint.
    /// </summary>
    private static LashingPairConfig CreateLashingPairConfig(string sideName, ChainEndpointSpec endpointSpec)
    {
        return new LashingPairConfig(
            BuildTowerLashingPointKey(sideName, endpointSpec.TopLashingPointName),
            BuildDeckRingPointName(sideName, endpointSpec.DeckRingNumber));
    }

    private static string BuildTowerLashingPointKey(string sideName, string pointName)
    {
        return sideName + ":" + pointName;
    }

    /// <summary>
    /// The 00 format pads to two digits, the same format AddDRingPoint uses, so ring 5 becomes
    /// "aft_05".
    /// </summary>
    private static string BuildDeckRingPointName(string sideName, int deckRingNumber)
    {
        return $"{sideName}_{deckRingNumber:00}";
    }

    /// <summary>
    /// Checks every config and gathers all problems instead of stopping at the first, so the caller
    /// can report each category. A pair whose tower point and floor point are within
    /// RhinoMath.ZeroTolerance of each other is rejected as zero length.
    /// </summary>
    private static LashingPairResolution ResolveValidLashingPairs(
        IEnumerable<LashingPairConfig> pairSpecs,
        IReadOnlyDictionary<string, Point3d> topLashingPoints,
        IReadOnlyDictionary<string, Point3d> deckRingPoints)
    {
        var validPairs = new List<ValidLashingPair>();
        var missingTopLashingPointKeys = new List<string>();
        var missingDeckRingPointNames = new List<string>();
        var invalidPairNames = new List<string>();

        foreach (var pairSpec in pairSpecs ?? [])
        {
            if (!topLashingPoints.TryGetValue(pairSpec.TopLashingPointKey, out var topLashingPoint))
            {
                missingTopLashingPointKeys.Add(pairSpec.TopLashingPointKey);
                continue;
            }

            if (!deckRingPoints.TryGetValue(pairSpec.BottomDeckRingPointName, out var bottomDeckRingPoint))
            {
                missingDeckRingPointNames.Add(pairSpec.BottomDeckRingPointName);
                continue;
            }

            var chainLine = new Line(topLashingPoint, bottomDeckRingPoint);
            if (!chainLine.IsValid || chainLine.Length <= RhinoMath.ZeroTolerance)
            {
                invalidPairNames.Add($"{pairSpec.TopLashingPointKey} to {pairSpec.BottomDeckRingPointName}");
                continue;
            }

            validPairs.Add(new ValidLashingPair(
                pairSpec.TopLashingPointKey,
                pairSpec.BottomDeckRingPointName,
                topLashingPoint,
                bottomDeckRingPoint));
        }

        return new LashingPairResolution(
            validPairs,
            missingTopLashingPointKeys,
            missingDeckRingPointNames,
            invalidPairNames);
    }

    /// <summary>
    /// Reports only the kinds of problem, not the failing keys. Example: missing tower points plus
    /// a zero-length pair give "Could not resolve all requested chain pairs; missing tower lashing
    /// point(s); invalid zero-length chain pair(s)."
    /// </summary>
    private static string BuildChainPairResolutionError(LashingPairResolution resolution)
    {
        if (resolution is null)
        {
            return "Could not resolve requested chain pairs.";
        }

        var issues = new List<string>();
        if (resolution.MissingTopLashingPointKeys.Count > 0)
        {
            issues.Add("missing tower lashing point(s)");
        }

        if (resolution.MissingDeckRingPointNames.Count > 0)
        {
            issues.Add("missing floor chain point(s)");
        }

        if (resolution.InvalidPairNames.Count > 0)
        {
            issues.Add("invalid zero-length chain pair(s)");
        }

        if (issues.Count == 0)
        {
            return "Could not resolve requested chain pairs.";
        }

        return "Could not resolve all requested chain pairs; " + string.Join("; ", issues) + ".";
    }

    /// <summary>
    /// Makes one LineCurve per pair on the LashLine layer index, named like
    /// "Chain_aft:LashingPoint_1a_to_aft_14". The source key from CreateChainObjectAttributes lets
    /// later runs remove these lines.
    /// </summary>
    private static List<DefinitionObjectData> BuildChainDefinitionObjects(
        IReadOnlyList<ValidLashingPair> validLashingPairs,
        LashingContext lashingPointLayerContext)
    {
        var additions = new List<DefinitionObjectData>();

        foreach (var validPair in validLashingPairs)
        {
            var towerLashingPointKey = validPair.TopLashingPointKey;
            var deckRingPointName = validPair.BottomDeckRingPointName;
            var chainLine = new Line(validPair.TopLashingPoint, validPair.BottomDeckRingPoint);

            additions.Add(new DefinitionObjectData(
                new LineCurve(chainLine),
                CreateChainObjectAttributes("Chain_" + towerLashingPointKey + "_to_" + deckRingPointName, lashingPointLayerContext.LashLine)));
        }

        return additions;
    }

    /// <summary>
    /// Markers are prefixed TPoint for tower points and DPoint for floor points, and they get layer
    /// index -1, so no layer index is set on their attributes.
    /// </summary>
    private static void AddDebugPointAnnotations(
        ICollection<DefinitionObjectData> additions,
        IReadOnlyDictionary<string, Point3d> towerLashingPoints,
        IReadOnlyDictionary<string, Point3d> deckRingPoints)
    {
        AddDebugPointAnnotationGroup(additions, "TPoint", towerLashingPoints, -1);
        AddDebugPointAnnotationGroup(additions, "DPoint", deckRingPoints, -1);
    }

    /// <summary>
    /// Points are sorted by key to give a stable order, and each gets a Point and a TextDot offset
    /// by DebugPointLabelOffset. Both carry this step's source key, so the next run removes them
    /// along with the chains.
    /// </summary>
    private static void AddDebugPointAnnotationGroup(
        ICollection<DefinitionObjectData> additions,
        string groupName,
        IReadOnlyDictionary<string, Point3d>? points,
        int layerIndex)
    {
        if (additions is null || points is null)
        {
            return;
        }

        foreach (var point in points.OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
        {
            var annotationLabel = groupName + "_" + point.Key;
            additions.Add(new DefinitionObjectData(
                new Point(point.Value),
                CreateChainObjectAttributes(BuildDebugObjectName(annotationLabel, "Point"), layerIndex)));
            additions.Add(new DefinitionObjectData(
                new TextDot(groupName + ": " + point.Key, BuildDebugLabelPoint(point.Value)),
                CreateChainObjectAttributes(BuildDebugObjectName(annotationLabel, "Label"), layerIndex)));
        }
    }

    private static Point3d BuildDebugLabelPoint(Point3d point)
    {
        return new Point3d(
            point.X + DebugPointLabelOffset,
            point.Y + DebugPointLabelOffset,
            point.Z + DebugPointLabelOffset);
    }

    /// <summary>
    /// Colons from tower keys become underscores. Example: "TPoint_aft:LashingPoint_1a" with suffix
    /// "Point" becomes "Debug_TPoint_aft_LashingPoint_1a_Point".
    /// </summary>
    private static string BuildDebugObjectName(string pointName, string suffix)
    {
        return "Debug_" + pointName.Replace(':', '_') + "_" + suffix;
    }

    /// <summary>
    /// A negative layer index leaves LayerIndex at the ObjectAttributes default. The
    /// ObjectSourceKey value "InsertChainsStep" is the tag that IsChainObject looks for.
    /// </summary>
    private static ObjectAttributes CreateChainObjectAttributes(string name, int layerIndex)
    {
        var attributes = new ObjectAttributes
        {
            Name = name
        };

        if (layerIndex >= 0)
        {
            attributes.LayerIndex = layerIndex;
        }

        attributes.SetUserString("ObjectSourceKey", "InsertChainsStep");
        return attributes;
    }

    /// <summary>
    /// Rebuilds the whole definition from copies of every existing object except this step's tagged
    /// ones, followed by the additions, and swaps them in with a single ModifyGeometry call.
    /// Objects without geometry are not carried over. Because the edit is made on the definition,
    /// every instance of the block changes.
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

        var geometry = new List<GeometryBase>();
        var attributes = new List<ObjectAttributes>();

        var definitionObjects = definition.GetObjects() ?? [];
        foreach (var rhinoObject in definitionObjects)
        {
            if (rhinoObject?.Geometry is null)
            {
                continue;
            }

            // Remove earlier inserted chain geometry and rebuild it below from the current tower geometry.
            if (IsChainObject(rhinoObject))
            {
                continue;
            }

            // Copies, not the definition's live objects, are passed to ModifyGeometry.
            geometry.Add(rhinoObject.Geometry.Duplicate());
            attributes.Add(rhinoObject.Attributes?.Duplicate() ?? new ObjectAttributes());
        }

        foreach (var addition in additions ?? Array.Empty<DefinitionObjectData>())
        {
            if (addition?.Geometry is null)
            {
                continue;
            }

            // The two lists stay index-aligned: ModifyGeometry pairs the nth attribute with the
            // nth geometry.
            geometry.Add(addition.Geometry);
            attributes.Add(addition.Attributes?.Duplicate() ?? new ObjectAttributes());
        }

        if (!doc.InstanceDefinitions.ModifyGeometry(definition.Index, geometry, attributes))
        {
            error = "Failed to update block definition geometry.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Matches objects only by ObjectSourceKey "InsertChainsStep", so lines drawn by hand or tagged
    /// by another step are kept.
    /// </summary>
    private static bool IsChainObject(RhinoObject rhinoObject)
    {
        if (rhinoObject?.Geometry is null)
        {
            return false;
        }

        var sourceStepKey = rhinoObject.Attributes?.GetUserString("ObjectSourceKey");
        return "InsertChainsStep".Equals(sourceStepKey, StringComparison.Ordinal);
    }

    /// <summary>
    /// Collects frame boxes depth-first in tower coordinates. It only descends into nested
    /// instances whose object name is exactly "MainCargoGeometry" (case-sensitive), so frames
    /// inside any other nested block are not found, while frame names themselves match
    /// case-insensitively. Calling it without a visited set starts a fresh one.
    /// </summary>
    private static void CollectFramesRecursive(
        InstanceDefinition? towerDefinition,
        Transform currentTransform,
        ICollection<FrameInfo> frames,
        HashSet<int>? visited = null)
    {
        if (towerDefinition is null || frames is null)
        {
            return;
        }

        visited ??= [];
        if (!visited.Add(towerDefinition.Index))
        {
            return;
        }

        var definitionObjects = towerDefinition.GetObjects() ?? [];
        foreach (var rhinoObject in definitionObjects)
        {
            if (rhinoObject is null)
            {
                continue;
            }

            var objectName = rhinoObject.Attributes?.Name ?? rhinoObject.Name ?? string.Empty;
            if (IsFrameName(objectName))
            {
                var frameBoundingBox = RhinoObjectUtils.GetBoundingBoxInTargetCoordinates(
                    rhinoObject,
                    currentTransform,
                    skipTextEntity: false,
                    skipHidden: false);

                if (frameBoundingBox.IsValid)
                {
                    frames.Add(new FrameInfo(objectName, frameBoundingBox));
                }
            }

            if (rhinoObject is not InstanceObject nestedInstance || nestedInstance.InstanceDefinition is null)
            {
                continue;
            }
            if (!"MainCargoGeometry".Equals(objectName))
            {
                continue;
            }

            var nestedTransform = currentTransform * nestedInstance.InstanceXform;
            CollectFramesRecursive(nestedInstance.InstanceDefinition, nestedTransform, frames, new HashSet<int>(visited));
        }
    }

    private static bool IsFrameName(string objectName)
    {
        return string.Equals(objectName, "FrameAft", StringComparison.OrdinalIgnoreCase)
               || string.Equals(objectName, "FrameFwd", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// index is shared by reference across all calls for one side, so numbers run from 01 to 16 in
    /// call order. The call order in BuildDRingPointsForFrame therefore fixes which location each
    /// ring number means, and the endpoint tables depend on that order.
    /// </summary>
    private static void AddDRingPoint(Point3d point, ICollection<NamedPoint> result, string framePrefix, ref int index)
    {
        var namedPoint = new NamedPoint($"{framePrefix}_{index:00}", point);
        result.Add(namedPoint);
        Logger.Debug($"d-ring {namedPoint.Name}: {point.X:0.###}, {point.Y:0.###}, {point.Z:0.###}");
        index++;
    }

    /// <summary>
    /// A requested chain as a pair of lookup keys; null inputs become empty strings, which then
    /// fail lookup.
    /// </summary>
    private readonly struct LashingPairConfig
    {
        public LashingPairConfig(
            string topLashingPointKey,
            string bottomDeckRingPointName)
        {
            TopLashingPointKey = topLashingPointKey ?? string.Empty;
            BottomDeckRingPointName = bottomDeckRingPointName ?? string.Empty;
        }

        public string TopLashingPointKey { get; }
        public string BottomDeckRingPointName { get; }
    }

    /// <summary>
    /// One table entry: a tower point name without its side and a floor ring number, from 1 to 16
    /// in the tables, which CreateLashingPairConfig combines with a side.
    /// </summary>
    private readonly struct ChainEndpointSpec
    {
        public ChainEndpointSpec(string topLashingPointName, int deckRingNumber)
        {
            TopLashingPointName = topLashingPointName ?? string.Empty;
            DeckRingNumber = deckRingNumber;
        }

        public string TopLashingPointName { get; }
        public int DeckRingNumber { get; }
    }

    /// <summary>
    /// A resolved chain that keeps both keys for naming the line and both points for drawing it.
    /// </summary>
    private readonly struct ValidLashingPair
    {
        public ValidLashingPair(
            string topLashingPointKey,
            string bottomDeckRingPointName,
            Point3d topLashingPoint,
            Point3d bottomDeckRingPoint)
        {
            TopLashingPointKey = topLashingPointKey ?? string.Empty;
            BottomDeckRingPointName = bottomDeckRingPointName ?? string.Empty;
            TopLashingPoint = topLashingPoint;
            BottomDeckRingPoint = bottomDeckRingPoint;
        }

        public string TopLashingPointKey { get; }
        public string BottomDeckRingPointName { get; }
        public Point3d TopLashingPoint { get; }
        public Point3d BottomDeckRingPoint { get; }
    }

    /// <summary>
    /// Points keyed "side:name", plus every key seen more than once; null inputs become empty
    /// collections.
    /// </summary>
    private sealed class LashingPointResolution
    {
        public LashingPointResolution(
            Dictionary<string, Point3d>? points,
            IReadOnlyList<string>? duplicateKeys)
        {
            Points = points ?? new Dictionary<string, Point3d>(StringComparer.OrdinalIgnoreCase);
            DuplicateKeys = duplicateKeys ?? Array.Empty<string>();
        }

        public Dictionary<string, Point3d> Points { get; }
        public IReadOnlyList<string> DuplicateKeys { get; }
    }

    /// <summary>
    /// The result of ResolveValidLashingPairs. HasErrors is true if any requested pair failed for
    /// any reason, even when other pairs were valid.
    /// </summary>
    private sealed class LashingPairResolution
    {
        public LashingPairResolution(
            IReadOnlyList<ValidLashingPair>? validPairs,
            IReadOnlyList<string>? missingTopLashingPointKeys,
            IReadOnlyList<string>? missingDeckRingPointNames,
            IReadOnlyList<string>? invalidPairNames)
        {
            ValidPairs = validPairs ?? Array.Empty<ValidLashingPair>();
            MissingTopLashingPointKeys = missingTopLashingPointKeys ?? Array.Empty<string>();
            MissingDeckRingPointNames = missingDeckRingPointNames ?? Array.Empty<string>();
            InvalidPairNames = invalidPairNames ?? Array.Empty<string>();
        }

        public IReadOnlyList<ValidLashingPair> ValidPairs { get; }
        public IReadOnlyList<string> MissingTopLashingPointKeys { get; }
        public IReadOnlyList<string> MissingDeckRingPointNames { get; }
        public IReadOnlyList<string> InvalidPairNames { get; }

        public bool HasErrors =>
            MissingTopLashingPointKeys.Count > 0
            || MissingDeckRingPointNames.Count > 0
            || InvalidPairNames.Count > 0;
    }

    /// <summary>
    /// A name plus a location, used for both collected tower points and floor ring points.
    /// </summary>
    private readonly struct NamedPoint
    {
        public NamedPoint(string name, Point3d point)
        {
            Name = name ?? string.Empty;
            Point = point;
        }

        public string Name { get; }
        public Point3d Point { get; }
    }

    /// <summary>
    /// A frame's name in the case it was found and its box in tower-definition coordinates.
    /// </summary>
    private sealed class FrameInfo
    {
        public FrameInfo(string name, BoundingBox boundingBox)
        {
            Name = name ?? string.Empty;
            BoundingBox = boundingBox;
        }

        public string Name { get; }
        public BoundingBox BoundingBox { get; }
    }

    /// <summary>
    /// Geometry and attributes to be written into a definition; TryReplaceDefinitionGeometry skips
    /// entries with null geometry.
    /// </summary>
    private sealed class DefinitionObjectData
    {
        public DefinitionObjectData(GeometryBase? geometry, ObjectAttributes? attributes)
        {
            Geometry = geometry;
            Attributes = attributes;
        }

        public GeometryBase? Geometry { get; }
        public ObjectAttributes? Attributes { get; }
    }
}
