/*
 * Puts each selected cargo block instance inside a wrapper block so lashing objects can later sit
 * beside the cargo in one block. Cargo accepted as either Standard or TowerSection is processed.
 * For each instance, a new wrapper definition is created that holds one reference to the original
 * definition. A new instance of the wrapper is then inserted with the same transform and
 * attributes, and the original instance is deleted. Instances that already use a wrapper keep
 * their ids. The target ids are then replaced with the wrapper instance ids, so later steps act on
 * the wrappers.
 */
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvoDex.Rhino.Workflows.Lashing.Steps
{
	internal sealed class CargoWrapWithLashingStep : ICargoLashingWorkflowStep
	{
		private const string BlockNameWrapperSuffix = "_withlashing";

		public string Name => "CreateCargoWrapperBlockStep";

		public CargoLashingStepResult Execute(CargoLashingWorkflowContext context)
		{
			var cargoInstances = context.ValidateTargetInstances()
				.Where(cargo => context.CargoService.IsValidCargoByType(context.Doc, cargo, CargoType.Standard) || context.CargoService.IsValidCargoByType(context.Doc, cargo, CargoType.TowerSection))
				.ToList();

			if (cargoInstances.Count == 0)
				return CargoLashingStepResult.Fail("No cargo instances were selected for wrapping.");

			var wrappedCargoIds = new List<Guid>(cargoInstances.Count);
			var wrappedCount = 0;

			foreach (var cargoInstance in cargoInstances)
			{
				var sourceDefinition = cargoInstance.InstanceDefinition;
				if (sourceDefinition == null || sourceDefinition.IsDeleted)
					continue;

				// Instances already wrapped are passed through with their existing id and do not
				// count toward wrappedCount.
				if (IsLashingDefinitionExist(sourceDefinition))
				{
					wrappedCargoIds.Add(cargoInstance.Id);
					continue;
				}

				// A failure here or in the replacement returns at once, leaving instances wrapped
				// earlier in the loop changed in the document.
				if (!EnsureWrapperBlockDefinition(context, sourceDefinition, out var wrapperDefinition, out var error))
					return CargoLashingStepResult.Fail($"Cargo definition '{sourceDefinition.Name}': {error}");

				if (!TryReplaceInstanceWithWrapperBlock(context.Doc, cargoInstance, wrapperDefinition, out var newCargoId, out var replaceError))
					return CargoLashingStepResult.Fail($"Cargo '{cargoInstance.Id}' could not be wrapped: {replaceError}");

				wrappedCargoIds.Add(newCargoId);
				wrappedCount++;
			}

			if (wrappedCargoIds.Count == 0)
				return CargoLashingStepResult.Fail("No valid cargo instances were found for wrapping.");

			context.ReplaceTargetCargoIds(wrappedCargoIds);

			// wrappedCount of zero with a non-empty id list means every accepted instance was
			// already wrapped.
			var message = wrappedCount == 0
				? "All selected cargo instances already use a with lashing wrapper."
				: $"Wrapped {wrappedCount} cargo instance(s) to with lashing block(s).";

			return CargoLashingStepResult.Ok(message);
		}

		private static bool EnsureWrapperBlockDefinition(
			CargoLashingWorkflowContext context,
			InstanceDefinition sourceDefinition,
			out InstanceDefinition wrapperDefinition,
			out string error)
		{
			var doc = context.Doc;
			var lashingLayerIndex = context.LayerContext.CargoLayer;

			wrapperDefinition = null;
			error = null;

			if (doc == null || sourceDefinition == null)
			{
				error = "Document or source definition is invalid.";
				return false;
			}

			// The name built from the source name and "_withlashing" is passed through
			// BlockUtils.GetUniqueBlockName, so repeated wrapping of the same definition creates a
			// new definition rather than failing on a name clash.
			var wrapperBaseName = sourceDefinition.Name + BlockNameWrapperSuffix;
			var wrapperName = BlockUtils.GetUniqueBlockName(doc, wrapperBaseName);

			var wrapperGeometry = new GeometryBase[]
			{
				new InstanceReferenceGeometry(sourceDefinition.Id, Transform.Identity)
			};

			var wrapperObjectAttributes = new[]
			{
				new ObjectAttributes
				{
					// IsLashingDefinitionExist looks for this name to recognize a wrapper, so the
					// two must stay in step.
					Name = "MainCargoGeometry",
					LayerIndex = lashingLayerIndex,
					ColorSource = ObjectColorSource.ColorFromParent
				}
			};

			var wrapperIndex = doc.InstanceDefinitions.Add(
				wrapperName,
				"Wrapper block for " + sourceDefinition.Name,
				Point3d.Origin,
				wrapperGeometry,
				wrapperObjectAttributes);

			if (wrapperIndex < 0)
			{
				error = "Failed to create with lashing wrapper definition.";
				return false;
			}

			wrapperDefinition = doc.InstanceDefinitions[wrapperIndex];
			if (wrapperDefinition == null)
			{
				error = "Created wrapper definition could not be resolved.";
				return false;
			}

			return true;
		}

		private static bool IsLashingDefinitionExist(InstanceDefinition definition)
		{
			if (definition == null || definition.IsDeleted || string.IsNullOrWhiteSpace(definition.Name))
				return false;

			// Contains is case-sensitive, so a definition named with "_WithLashing" is not treated
			// as a wrapper.
			if (!definition.Name.Contains(BlockNameWrapperSuffix))
				return false;

			var objects = definition.GetObjects();
			if (objects == null || objects.Length == 0)
				return false;

			foreach (var rhinoObject in objects)
			{
				if (rhinoObject == null)
					continue;

				// Falls back to the object's own Name when Attributes is null.
				var objectName = rhinoObject.Attributes?.Name ?? rhinoObject.Name;

				if (rhinoObject is InstanceObject && string.Equals(objectName, "MainCargoGeometry", StringComparison.OrdinalIgnoreCase))
					return true;
			}

			return false;
		}

		private static bool TryReplaceInstanceWithWrapperBlock(
			RhinoDoc doc,
			InstanceObject sourceInstance,
			InstanceDefinition wrapperDefinition,
			out Guid newInstanceId,
			out string error)
		{
			newInstanceId = Guid.Empty;
			error = null;

			if (doc == null || sourceInstance == null || wrapperDefinition == null)
			{
				error = "Source instance or wrapper definition is invalid.";
				return false;
			}

			// Copying the source attributes keeps the cargo's layer, name and other settings on
			// the replacement instance.
			var attributes = sourceInstance.Attributes?.Duplicate() ?? new ObjectAttributes();

			newInstanceId = doc.Objects.AddInstanceObject(
				wrapperDefinition.Index,
				sourceInstance.InstanceXform,
				attributes);

			if (newInstanceId == Guid.Empty)
			{
				error = "Failed to create wrapper block instance.";
				return false;
			}

			// Only the source is removed when the insert succeeded. If that delete fails, the new
			// instance is removed again so the document is not left holding both.
			if (!doc.Objects.Delete(sourceInstance.Id, quiet: true))
			{
				doc.Objects.Delete(newInstanceId, quiet: true);
				newInstanceId = Guid.Empty;
				error = "Failed to replace source cargo instance.";
				return false;
			}

			return true;
		}
	}
}
