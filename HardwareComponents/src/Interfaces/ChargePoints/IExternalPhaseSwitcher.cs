/*
 * Switches the number of phases using a contactor signal. Switching, recovery, initialization and
 * interruption all receive a writeInterruption callback that maps an InterruptionState to a bool,
 * so the switcher can interrupt the device without owning it. IsSwitching and Interrupted expose
 * progress, and results leave through NumberOfPhasesChanged and SwitchContactorSignal.
 */
using System;
using System.Threading.Tasks;
using HardwareComponents.ChargePoints;
using HardwareComponents.Events.ChargePoints;

namespace HardwareComponents.Interfaces.ChargePoints
{
    public interface IExternalPhaseSwitcher
    {
        event EventHandler<NumberOfSelectablePhasesEventArgs> NumberOfPhasesChanged;
        event EventHandler<ContactorEventArgs> SwitchContactorSignal;
        bool Interrupted { get; }
        bool IsSwitching { get; }
        Task DoSwitch(SelectablePhases phase, 
            Func<InterruptionState, bool> writeInterruption);
        void AbortPhaseSwitch();

        Task RecoverPhaseSwitch(Func<InterruptionState, bool> writeInterruption);

        Task InitializePhaseSwitching(Func<InterruptionState,bool> writeInterruption);
        Task DoInterruption(InterruptionState state,
            Func<InterruptionState, bool> writeInterruption);
    }
}
