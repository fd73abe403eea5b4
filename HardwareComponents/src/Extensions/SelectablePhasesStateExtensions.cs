/*
 * Interprets phase-switching states so that a switch in progress can be treated as already
 * finished. SwitchingToP1 counts as P1, while SwitchingToP3 and any other state count as P3.
 */
#nullable enable
using HardwareComponents.ChargePoints;
using HardwareComponents.Events.ChargePoints;

namespace HardwareComponents.Extensions {
    public static class SelectablePhasesStateExtensions {
        public static SelectablePhases AssumeSwitchingAsCompleted(this SelectablePhasesState state) {
            return state switch {
                SelectablePhasesState.P1 => SelectablePhases.P1,
                SelectablePhasesState.SwitchingToP1 => SelectablePhases.P1,
                _ => SelectablePhases.P3
            };
        }

        /// <summary>
        /// True only for the two in-progress states, never for the settled states P1 or P3.
        /// </summary>
        public static bool IsSwitching(this SelectablePhasesState state) {
            return state is SelectablePhasesState.SwitchingToP1 or SelectablePhasesState.SwitchingToP3;
        }
    }
}
