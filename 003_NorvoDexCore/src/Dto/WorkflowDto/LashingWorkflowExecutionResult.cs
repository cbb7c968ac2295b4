/*
 * Carries a lashing workflow outcome: a success flag, a message that is never null, and the cargo
 * ids the workflow targeted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvoDex.Core.Dto.WorkflowDto;

public sealed class LashingWorkflowExecutionResult
{
	private LashingWorkflowExecutionResult(bool success, string message, IEnumerable<Guid> targetCargoIds)
	{
		Success = success;
		Message = message ?? string.Empty;
		// Null ids give an empty list. Otherwise empty Guids and duplicates are dropped, so [a,
		// Empty, a, b] becomes a and b.
		TargetCargoIds = targetCargoIds?.Where(id => id != Guid.Empty).Distinct().ToArray() ?? Array.Empty<Guid>();
	}

	public bool Success { get; }

	public string Message { get; }

	public IReadOnlyList<Guid> TargetCargoIds { get; }

	public static LashingWorkflowExecutionResult Ok(string message = null, IEnumerable<Guid> targetCargoIds = null)
	{
		return new LashingWorkflowExecutionResult(true, message, targetCargoIds);
	}

	public static LashingWorkflowExecutionResult Fail(string message, IEnumerable<Guid> targetCargoIds = null)
	{
		return new LashingWorkflowExecutionResult(false, message, targetCargoIds);
	}
}
