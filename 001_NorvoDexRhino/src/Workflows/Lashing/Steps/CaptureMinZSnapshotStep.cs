/*
 * Records the lowest world Z of each live target cargo instance before later steps move or replace
 * it. The step stores two state entries for RestoreMinZFromSnapshotStep: a dictionary from
 * instance id to minimum Z, and the list of instance ids. That step reads both under the same
 * keys.
 */
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Rhino.Utils;
using System.Collections.Generic;
using System.Linq;

namespace NorvoDex.Rhino.Workflows.Lashing.Steps
{
	internal sealed class CaptureMinZSnapshotStep : ICargoLashingWorkflowStep
	{
		public string Name => nameof(CaptureMinZSnapshotStep);

		public CargoLashingStepResult Execute(CargoLashingWorkflowContext context)
		{
			var cargoInstances = context.ValidateTargetInstances().ToList();

			if (cargoInstances.Count == 0)
				return CargoLashingStepResult.Fail("No cargo instances were selected for min Z snapshot capture.");

			var initialCargoIds = cargoInstances.Select(cargoInstance => cargoInstance.Id).ToList();
			// The dictionary can hold fewer entries than initialCargoIds, because instances with
			// an invalid bounding box are skipped.
			var minZSnapshotByInstanceId = CreateInstanceMinZSnapshot(cargoInstances);

			context.SetState("MinZSnapshotByInstanceIdDictionary", minZSnapshotByInstanceId);
			context.SetState("MinZSnapshotInstanceIds", initialCargoIds);

			return CargoLashingStepResult.Ok($"Captured min Z snapshot for {minZSnapshotByInstanceId.Count} cargo instance(s).");
		}

		private static Dictionary<System.Guid, double> CreateInstanceMinZSnapshot(IEnumerable<global::Rhino.DocObjects.InstanceObject> instances)
		{
			var snapshot = new Dictionary<System.Guid, double>();

			foreach (var instance in instances)
			{
				if (instance == null || instance.IsDeleted)
					continue;

				if (instance.Id == System.Guid.Empty)
					continue;

				var bounds = instance.GetWorldBoundingBox();
				if (!bounds.IsValid)
					continue;

				// Uses the world bounding box, so the value reflects the instance's current
				// transform, e.g. a block placed 2.5 units up stores its lowest point, not 0.
				snapshot[instance.Id] = bounds.Min.Z;
			}

			return snapshot;
		}
	}
}
