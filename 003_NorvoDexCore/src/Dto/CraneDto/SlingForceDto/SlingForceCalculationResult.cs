/*
 * Collects the outcome of a sling force calculation: per-sling results, hook reactions, residual,
 * feasibility and balance flags, messages and per-level checks.
 */
using System;
using System.Collections.Generic;

namespace NorvoDex.Core.Dto.CraneDto.SlingForceDto;

public sealed class SlingForceCalculationResult
{
    public IReadOnlyList<SlingForceResult> Slings { get; set; } = Array.Empty<SlingForceResult>();
    public IReadOnlyList<HookReactionResult> HookReactions { get; set; } = Array.Empty<HookReactionResult>();
    public EquilibriumResidual Residual { get; set; } = new();
    public bool IsFeasible { get; set; }
    public bool IsBalanced { get; set; }
    /// <summary>
    /// Error and Warning have no initializer, so they are null unless set, unlike the list
    /// properties.
    /// </summary>
    public string Error { get; set; }
    public string Warning { get; set; }
    public IReadOnlyList<EquilibriumCheckResult> EquilibriumChecks { get; set; }
        = Array.Empty<EquilibriumCheckResult>();
}
