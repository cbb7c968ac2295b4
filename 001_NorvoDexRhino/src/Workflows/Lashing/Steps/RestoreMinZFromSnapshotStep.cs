/*
 * Moves target cargo instances back up or down so their lowest world Z matches the value captured
 * by CaptureMinZSnapshotStep. Both state entries that step stored must be present, and the id list
 * must be non-empty, or the step fails. Each id found in the snapshot is translated only along Z.
 * Ids that cannot be moved stay in the result unchanged, and the result becomes the new target id
 * list.
 */
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvoDex.Rhino.Workflows.Lashing.Steps
{
	internal sealed class RestoreMinZFromSnapshotStep : ICargoLashingWorkflowStep
	{
		public string Name => nameof(RestoreMinZFromSnapshotStep);

		public CargoLashingStepResult Execute(CargoLashingWorkflowContext context)
		{
			// The stored Dictionary<Guid, double> matches this read-only interface type, so the
			// cast in TryGetState succeeds.
			if (!context.TryGetState<IReadOnlyDictionary<Guid, double>>(
					"MinZSnapshotByInstanceIdDictionary",
					out var snapshotByInstanceId))
			{
				return CargoLashingStepResult.Fail("Cargo min Z snapshot is missing from workflow context.");
			}

			if (!context.TryGetState<IReadOnlyList<Guid>>(
					"MinZSnapshotInstanceIds",
					out var sourceInstanceIds) || sourceInstanceIds.Count == 0)
			{
				return CargoLashingStepResult.Fail("Cargo ids for min Z restore are missing from workflow context.");
			}

			var restoreTarget = TryRestoreInstanceMinZFromSnapshot(
				context.Doc,
				sourceInstanceIds,
				snapshotByInstanceId);

			if (!restoreTarget.restored)
				return CargoLashingStepResult.Fail(restoreTarget.error);

			context.ReplaceTargetCargoIds(restoreTarget.cargoIds);
			return CargoLashingStepResult.Ok($"Restored min Z for {restoreTarget.cargoIds.Count} cargo instance(s).");
		}

		private static (bool restored, string error, List<Guid> cargoIds) TryRestoreInstanceMinZFromSnapshot(
			global::Rhino.RhinoDoc doc,
			IEnumerable<Guid> instanceIds,
			IReadOnlyDictionary<Guid, double> snapshotByInstanceId)
		{
			var restoredCargoIds = new List<Guid>();
			var orderedUniqueIds = instanceIds
				.Where(id => id != Guid.Empty)
				.Distinct()
				.ToList();

			foreach (var instanceId in orderedUniqueIds)
			{
				// Ids without a snapshot value, ids no longer in the document and ids with an
				// invalid bounding box are kept as they are, so they stay in the target list.
				if (!snapshotByInstanceId.TryGetValue(instanceId, out var expectedMinZ))
				{
					restoredCargoIds.Add(instanceId);
					continue;
				}

				var currentInstance = doc.Objects.FindId(instanceId) as global::Rhino.DocObjects.InstanceObject;
				if (currentInstance == null || currentInstance.IsDeleted)
				{
					restoredCargoIds.Add(instanceId);
					continue;
				}

				var currentBounds = currentInstance.GetWorldBoundingBox();

				if (!currentBounds.IsValid)
				{
					restoredCargoIds.Add(instanceId);
					continue;
				}

				var currentMinZ = currentBounds.Min.Z;
				// For example, expected 0.0 and current 2.5 give dz = -2.5, a move down by 2.5;
				// differences within RhinoMath.ZeroTolerance are left alone.
				var dz = expectedMinZ - currentMinZ;

				if (Math.Abs(dz) <= RhinoMath.ZeroTolerance)
				{
					restoredCargoIds.Add(instanceId);
					continue;
				}

				var moveXform = Transform.Translation(0, 0, dz);
				// Transforming with deleteOriginal true gives the object a new id, which is why
				// that id, not the old one, is added to the result.
				var restoredInstanceId = doc.Objects.Transform(currentInstance, moveXform, deleteOriginal: true);
				if (restoredInstanceId == Guid.Empty)
				{
					// Returns at the first failed move; instances moved before it stay moved and
					// the target ids are not replaced.
					return (false, $"Failed to restore min Z height for cargo instance '{instanceId}'.", new List<Guid>());
				}

				restoredCargoIds.Add(restoredInstanceId);
			}

			return (true, null, restoredCargoIds);
		}
	}
}
