/*
 * Extends IChargePoint with three separate interruption sources: grid, load management and
 * load-management emergency. Each source has its own async switch method and change event. Grid
 * interruption has a second event for a 0 A state, and EtsLoadCurrentLimits exposes a further
 * immutable set of current limits.
 */
using System;
using System.Threading.Tasks;
using HardwareComponents.ChargePoints;
using HardwareComponents.Events.ChargePoints;
using HardwareComponentsShared;

namespace HardwareComponents.Interfaces.ChargePoints
{
    public interface IGridInterruptableChargePoint : IChargePoint
    {
        CurrentLimitsImmutable EtsLoadCurrentLimits { get; }
        Task SwitchGridInterruptionState(InterruptionState state);
        event EventHandler<InterruptionStateEventArgs> GridInterruptionStateChanged;
        event EventHandler<InterruptionStateEventArgs> GridInterruption0AStateChanged;
        Task SwitchLoadManagementInterruptionState(InterruptionState state);
        event EventHandler<InterruptionStateEventArgs> LoadManagementInterruptionStateChanged;
        Task SwitchLoadManagementEmergencyInterruptionState(InterruptionState state);
        event EventHandler<InterruptionStateEventArgs> LoadManagementEmergencyInterruptionStateChanged;
    }
}
