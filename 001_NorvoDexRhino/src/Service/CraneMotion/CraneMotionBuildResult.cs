/*
 * Carries the outcome of turning one crane state into object transforms. The two factory methods
 * are the only way to build it, and they keep the fields consistent. A success has an empty
 * message and a hook state. A failure has no motions and no hook state. Either one may carry
 * angles.
 */
using System.Collections.Generic;
using NorvoDex.Core.Dto.CraneDto;

namespace NorvoDex.Rhino.Service.CraneMotion
{
    /// <summary>
    /// Captures the transforms required by one concrete crane state.
    /// </summary>
    internal sealed class CraneMotionBuildResult
    {
        private CraneMotionBuildResult(
            bool success,
            string message,
            IReadOnlyList<ObjectMotion> motions,
            CraneHookState? hookState,
            CraneAngles? angles)
        {
            Success = success;
            Message = message;
            Motions = motions;
            HookState = hookState;
            Angles = angles;
        }

        public bool Success { get; }

        public string Message { get; }

        public IReadOnlyList<ObjectMotion> Motions { get; }

        public CraneHookState? HookState { get; }

        public CraneAngles? Angles { get; }

        public static CraneMotionBuildResult Succeeded(
            IReadOnlyList<ObjectMotion> motions,
            CraneHookState hookState,
            CraneAngles? angles)
        {
            return new CraneMotionBuildResult(true, string.Empty, motions, hookState, angles);
        }

        /// <summary>
        /// Motions is a shared empty array here, not null, so callers can enumerate it on failure
        /// without a check.
        /// </summary>
        public static CraneMotionBuildResult Failed(string message, CraneAngles? angles)
        {
            return new CraneMotionBuildResult(
                false,
                message,
                System.Array.Empty<ObjectMotion>(),
                null,
                angles);
        }
    }
}
