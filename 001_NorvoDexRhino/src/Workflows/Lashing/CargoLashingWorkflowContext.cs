/*
 * Holds the shared state for one cargo lashing run and executes its steps. The context carries the
 * document, layer context, cargo type, cargo service, the current target cargo ids and a
 * string-keyed state bag. Steps read and replace these as they go, so a step that swaps instances
 * for new ones must update the ids for later steps. The factory maps a cargo type and workflow
 * kind to a workflow, and the runner checks that workflow's cargo type against the context. It
 * then runs the steps in order inside one undo record and stops at the first failure.
 */
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Core.Dto.LayerDto;
using NorvoDex.Rhino.Service.Abstraction;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvoDex.Rhino.Workflows.Lashing
{
	public sealed class CargoLashingWorkflowContext
	{
		/// <summary>
		/// Exposes the layer information steps use when placing new objects, such as the cargo
		/// layer index read by the wrap step.
		/// </summary>
		public readonly LashingContext LayerContext;

		private readonly List<Guid> _targetCargoIds = [];
		/// <summary>
		/// Keys are compared case-insensitively, so "minz" and "MinZ" address the same entry, and a
		/// second SetState with either spelling overwrites the first.
		/// </summary>
		private readonly Dictionary<string, object> _state = new(StringComparer.OrdinalIgnoreCase);

		public CargoLashingWorkflowContext(
			RhinoDoc doc,
			LashingContext layerContext,
			CargoType cargoType,
			ICargoService cargoService,
			IEnumerable<Guid> targetCargoIds)
		{
			Doc = doc ?? throw new ArgumentNullException(nameof(doc));
			LayerContext = layerContext ?? throw new ArgumentNullException(nameof(layerContext));
			CargoType = cargoType;
			CargoService = cargoService ?? throw new ArgumentNullException(nameof(cargoService));

			// Goes through the same filtering as later replacements, so the constructor never
			// stores empty or duplicate ids.
			ReplaceTargetCargoIds(targetCargoIds);
		}

		public RhinoDoc Doc { get; }
		public CargoType CargoType { get; }
		public ICargoService CargoService { get; }

		public IReadOnlyList<Guid> TargetCargoIds => _targetCargoIds;
		public IReadOnlyDictionary<string, object> State => _state;

		public void ReplaceTargetCargoIds(IEnumerable<Guid> cargoIds)
		{
			// Clearing comes first, so a null argument leaves the list empty rather than
			// unchanged.
			_targetCargoIds.Clear();

			if (cargoIds == null)
				return;

			// Drops Guid.Empty and duplicates, e.g. [a, Empty, a, b] becomes [a, b].
			_targetCargoIds.AddRange(cargoIds
				.Where(id => id != Guid.Empty)
				.Distinct());
		}

		/// <summary>
		/// Resolves each target id against the document and keeps only live instance objects,
		/// without changing the stored ids. The result can be shorter than TargetCargoIds when ids
		/// point at deleted or non-instance objects.
		/// </summary>
		public List<global::Rhino.DocObjects.InstanceObject> ValidateTargetInstances()
		{
			var result = new List<global::Rhino.DocObjects.InstanceObject>(_targetCargoIds.Count);

			foreach (var cargoId in _targetCargoIds)
			{
				var cargoInstance = Doc.Objects.FindId(cargoId) as global::Rhino.DocObjects.InstanceObject;

				if (cargoInstance != null && !cargoInstance.IsDeleted)
					result.Add(cargoInstance);
			}

			return result;
		}

		public void SetState(string key, object value)
		{
			// Blank or whitespace keys are ignored silently; a null value is stored but
			// TryGetState can never return it, because null fails the type test.
			if (string.IsNullOrWhiteSpace(key))
				return;

			_state[key] = value;
		}

		public bool TryGetState<T>(string key, out T value)
		{
			value = default;

			if (string.IsNullOrWhiteSpace(key))
				return false;

			if (!_state.TryGetValue(key, out var raw))
				return false;

			// The stored object must be assignable to T, so a Dictionary<Guid, double> can be read
			// back as IReadOnlyDictionary<Guid, double>, but a wrong type returns false with value
			// left at default.
			if (raw is T typed)
			{
				value = typed;
				return true;
			}

			return false;
		}
	}

	public static class CargoLashingWorkflowFactory
	{
		/// <summary>
		/// Returns null for any pairing not listed, e.g. Standard with CreateLashingPoints. The
		/// runner then reports "Workflow is not configured." instead of throwing.
		/// </summary>
		public static ICargoLashingWorkflow Create(CargoType cargoType, CargoLashingWorkflowKind workflowKind)
		{
			switch (cargoType)
			{
				case CargoType.TowerSection:
					return workflowKind switch
					{
						CargoLashingWorkflowKind.CreateLashingPoints => new Flows.TowerSectionCreateLashingPointsWorkflow(),
						CargoLashingWorkflowKind.InsertHeb => new Flows.TowerSectionInsertHebWorkflow(),
						CargoLashingWorkflowKind.InsertStopper => new Flows.TowerSectionInsertStopperWorkflow(),
						CargoLashingWorkflowKind.InsertChains => new Flows.TowerSectionInsertChainsWorkflow(),
						_ => null
					};

				case CargoType.Standard:
					return workflowKind switch
					{
						CargoLashingWorkflowKind.InsertHeb => new Flows.StandardCargoInsertHebWorkflow(),
						CargoLashingWorkflowKind.InsertStopper => new Flows.StandardCargoInsertStopperWorkflow(),
						CargoLashingWorkflowKind.CreateLashing => new Flows.StandardCargoCreateLashingWorkflow(),
						_ => null
					};

				default:
					return null;
			}
		}
	}

	public static class CargoLashingWorkflowRunner
	{
		public static CargoLashingStepResult Run(ICargoLashingWorkflow workflow, CargoLashingWorkflowContext context)
		{
			if (workflow == null)
				return CargoLashingStepResult.Fail("Workflow is not configured.");

			if (context == null)
				return CargoLashingStepResult.Fail("Workflow context is not configured.");

			// Stops a workflow built for one cargo type from running on a context created for
			// another.
			if (workflow.CargoType != context.CargoType)
				return CargoLashingStepResult.Fail($"Workflow '{workflow.Name}' expects '{workflow.CargoType}', but got '{context.CargoType}'.");

			// All document changes from every step go into one undo record, so a single undo
			// reverts the whole run, including steps that ran before a failure.
			var undoRecord = context.Doc.BeginUndoRecord($"Workflow {workflow.Name}");

			try
			{
				foreach (var step in workflow.Steps)
				{
					// Null steps are skipped rather than treated as failures.
					if (step == null)
						continue;

					CargoLashingStepResult stepResult;
					try
					{
						stepResult = step.Execute(context);
					}
					catch (Exception ex)
					{
						Utils.Logger.Error($"Workflow '{workflow.Name}' failed at step '{step.Name}'.", ex);
						// An exception from a step ends the run like a failed result; only its
						// message reaches the caller, and the full exception goes to the log.
						return CargoLashingStepResult.Fail(ex.Message);
					}

					if (!stepResult.Success)
					{
						Utils.Logger.Error($"Workflow '{workflow.Name}' failed at step '{step.Name}': {stepResult.Message}");
						return stepResult;
					}
				}

				return CargoLashingStepResult.Ok($"Workflow '{workflow.Name}' completed.");
			}
			finally
			{
				// A serial of 0 means no undo record was started, so there is nothing to close.
				// The finally block closes a started record on success, failure and exception
				// alike.
				if (undoRecord != 0)
					context.Doc.EndUndoRecord(undoRecord);
			}
		}
	}
}
