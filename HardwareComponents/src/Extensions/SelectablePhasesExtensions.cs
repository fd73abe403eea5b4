/*
 * Maps a phase selection to its settled state: P1 becomes state P1, and every other selection
 * becomes state P3.
 */
#nullable enable
using HardwareComponents.ChargePoints;
using HardwareComponents.Events.ChargePoints;

namespace HardwareComponents.Extensions {
    public static class SelectablePhasesExtensions {
        public static SelectablePhasesState ToSelectablePhasesState(this SelectablePhases phases) {
            return phases switch {
                SelectablePhases.P1 => SelectablePhasesState.P1, _ => SelectablePhasesState.P3
            };
        }
    }
}
