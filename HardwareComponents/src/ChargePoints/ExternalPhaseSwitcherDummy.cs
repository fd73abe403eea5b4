/*
 * Stands in for a phase switcher on chargers that cannot switch phases. Interruption requests are
 * written through the scheduler, while switch operations either do nothing or throw.
 */
using System;
using System.Threading.Tasks;
using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Interfaces.ChargePoints;
using log4net;
using Schedulers;
using UnitValues;

namespace HardwareComponents.ChargePoints
{
    public class ExternalPhaseSwitcherDummy : IExternalPhaseSwitcher
    {
        private readonly IScheduler _scheduler;

        private ILog Logger { get; }
        public bool Interrupted { get; private set; }
        public bool IsSwitching => false;
        
        public ExternalPhaseSwitcherDummy(SlotNumber slot, IScheduler scheduler)
        {
            var token = $"{GetType().FullName}[{slot}]";
            Logger = LogManager.GetLogger(token + ": ");
            
            _scheduler = scheduler;
        }

        public Task DoSwitch(SelectablePhases phase, Func<InterruptionState, bool> writeInterruption)
        {
            // Any call throws NotSupportedException, so a caller must check that phase switching
            // is enabled before asking for a switch.
            throw new NotSupportedException("Phase switch not supported (disabled) on this charger.");
        }

        /// <summary>
        /// No switch is ever started, so there is nothing to abort, recover or initialize.
        /// </summary>
        public void AbortPhaseSwitch()
        {
            
        }

        public Task RecoverPhaseSwitch(Func<InterruptionState, bool> writeInterruption)
        {
            return Task.CompletedTask;
        }

        public Task InitializePhaseSwitching(Func<InterruptionState, bool> writeInterruption)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Unlike the real switcher, nothing is deferred: each request is written at once, and
        /// Interrupted changes only when the write succeeds.
        /// </summary>
        public async Task DoInterruption(InterruptionState state, Func<InterruptionState, bool> writeInterruption)
        {
            if (writeInterruption == null) return;

            await _scheduler.DoOnce(() =>
            {
                Logger.Debug($"Changing Interruption to {state}.");
                if (writeInterruption(state))
                {
                    Interrupted = state == InterruptionState.Interrupted;
                }
                else
                {
                    Logger.Error("Can't change interruption.");
                }
            });
        }

        /// <summary>
        /// Adding or removing a handler on either event throws NotSupportedException, so handlers
        /// can be attached only to the real switcher.
        /// </summary>
        public event EventHandler<NumberOfSelectablePhasesEventArgs> NumberOfPhasesChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public event EventHandler<ContactorEventArgs> SwitchContactorSignal
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }
    }
}
