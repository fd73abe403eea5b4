/*
 * Runs a phase switch on a charger whose phases are changed by an external contactor. The charger
 * is interrupted, a first wait lets it stop, a contactor signal is raised, a second wait lets the
 * contactor settle, and then the interruption is lifted. Writes to the charger go through the
 * writeInterruption callback inside scheduler DoOnce actions, while the waits run on a background
 * task that AbortPhaseSwitch can cancel. While _isSwitching is set, DoInterruption only records
 * the requested state in Interrupted, and the end of the switch or RecoverPhaseSwitch acts on it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Interfaces.ChargePoints;
using log4net;
using Schedulers;
using UnitValues;

namespace HardwareComponents.ChargePoints
{
    public class ExternalPhaseSwitcher : IExternalPhaseSwitcher
    {
        /// <summary>
        /// Used for both delays. It must throw when the token is cancelled, as the default
        /// Task.Delay does, or an abort is never noticed.
        /// </summary>
        public delegate Task WaitFunc(TimeSpan time, CancellationToken cancel);

        private ILog Logger { get; }
        
        private readonly IScheduler _scheduler;
        private readonly TimeSpan _interruptionWait;
        private readonly TimeSpan _contactorWait;
        private readonly WaitFunc _waiter;

        private bool _startup = true;
        /// <summary>
        /// Cancelled by AbortPhaseSwitch. The waiting task replaces it once it sees the
        /// cancellation, so the next switch starts with an uncancelled token.
        /// </summary>
        private CancellationTokenSource _cancelSource = new CancellationTokenSource();
        
        private bool _isSwitching;
        /// <summary>
        /// Holds the last contactor position that was signalled, starting at P1. AbortPhaseSwitch
        /// reports this position.
        /// </summary>
        private ContactorState _contactorState = ContactorState.P1;
        
        /// <summary>
        /// Holds the interruption requested through DoInterruption, or set after a failed resume.
        /// It does not include the interruption a phase switch writes itself.
        /// </summary>
        public bool Interrupted { get; private set; }
        
        public bool IsSwitching => _isSwitching;

        public ExternalPhaseSwitcher(SlotNumber slot, IScheduler scheduler, TimeSpan interruptionWait, TimeSpan contactorWait, WaitFunc waitFunc = null)
        {
            var token = $"{GetType().FullName}[{slot}]";
            Logger = LogManager.GetLogger(token + ": ");
            
            _scheduler = scheduler;
            _interruptionWait = interruptionWait;
            _contactorWait = contactorWait;
            _waiter = waitFunc ?? Task.Delay;
        }

        public async Task DoSwitch(SelectablePhases phase, Func<InterruptionState, bool> writeInterruption)
        {
            if (writeInterruption == null) return;

            await _scheduler.DoOnce(() =>
            {
                // A second request made while a switch is running is ignored, even one for a
                // different phase.
                if (_isSwitching) return;
                
                Logger.Info($"Starting phase switch to {phase}.");

                // Interrupt
                if (!Interrupted)
                {
                    Logger.Debug("Activating Interruption.");
                    // A failed write returns before _isSwitching is set, so no state changes and
                    // no event is raised. If the charger is already interrupted, this write is
                    // skipped.
                    if (!writeInterruption(InterruptionState.Interrupted))
                    {
                        Logger.Error("Can't activate interruption. Phase switch is aborted.");
                        return;
                    }
                }
                else
                {
                    Logger.Debug("Skipping Interruption, already interrupted.");
                }
                
                _isSwitching = true;
                SendPhasesChangedEvent(phase == SelectablePhases.P1 ? SelectablePhasesState.SwitchingToP1 : SelectablePhasesState.SwitchingToP3);
                
                // Not awaited, so DoSwitch completes once the interruption is written and the
                // SwitchingTo event is raised, long before the switch itself ends.
                Task.Run(async () =>
                {
                    await WaitSwitchAndContinue(phase, writeInterruption);
                });
            });
        }

        private async Task WaitSwitchAndContinue(SelectablePhases phase, Func<InterruptionState, bool> writeInterruption)
        {
            // Wait for contactor to be ready
            Logger.Debug($"Waiting {_interruptionWait} to signal contactor.");

            try
            {
                await _waiter(_interruptionWait, _cancelSource.Token);
            }
            catch
            {
                // A cancellation from AbortPhaseSwitch ends the switch quietly and leaves
                // _isSwitching true, so that RecoverPhaseSwitch can lift the interruption later.
                // Any other exception is rethrown.
                if (_cancelSource.IsCancellationRequested)
                {
                    Logger.Info("Phase switch was aborted before contactor has been switched.");
                    _cancelSource = new CancellationTokenSource();
                    return;
                }
                
                throw;
            }

            // Switch contactor
            Logger.Info($"Notifying contactor to switch to {phase}.");
            SendContactorSignal(phase);
            
            // Wait for contactor to be settled
            Logger.Debug($"Waiting {_contactorWait} after notified contactor.");
            
            try
            {
                await _waiter(_contactorWait, _cancelSource.Token);
            }
            catch
            {
                if (_cancelSource.IsCancellationRequested)
                {
                    Logger.Info("Phase switch was aborted after contactor has been switched.");
                    _cancelSource = new CancellationTokenSource();
                    return;
                }
                
                throw;
            }

            // Charging resumes only if no interruption was requested meanwhile. For example,
            // DoInterruption(Interrupted) during the switch sets Interrupted, so the charger stays
            // interrupted; a later DoInterruption(Continued) clears it, so Continued is written
            // here.
            await _scheduler.DoOnce(() =>
            {
                if (!Interrupted)
                {
                    Logger.Debug("Deactivating Interruption.");
                    if (!writeInterruption(InterruptionState.Continued))
                    {
                        Logger.Error("Can't deactivate interruption. Charger is now marked as interrupted.");
                        // After this, DoSwitch skips its own interruption write, and each switch
                        // ends without resuming until a DoInterruption(Continued) write succeeds.
                        Interrupted = true;
                    }
                }
                else
                {
                    Logger.Debug("Skipping Un-interruption because the charger was interrupted by other source.");
                }
                
                _isSwitching = false;
                
                Logger.Info($"Phase switch to {phase} done.");
                SendPhasesChangedEvent(phase == SelectablePhases.P1 ? SelectablePhasesState.P1 : SelectablePhasesState.P3);
            });
        }

        public void AbortPhaseSwitch()
        {
            // Outside a switch this does nothing. The cancel wakes whichever wait is pending.
            if (!_isSwitching) return;
            
            _cancelSource.Cancel();
            
            Logger.Info("Charger disconnected: phase switch is aborted. Current contactor state: " + _contactorState + ".");
            // This is the target phase only if the abort came after the contactor signal; an
            // earlier abort reports the old position.
            SendPhasesChangedEvent(_contactorState == ContactorState.P1 ? SelectablePhasesState.P1 : SelectablePhasesState.P3);
        }

        public async Task InitializePhaseSwitching(Func<InterruptionState, bool> writeInterruption)
        {
            // Only the first call switches, and it always switches to P1. _startup is cleared when
            // DoSwitch returns, before the background waits finish.
            if (!_startup) return;
            await DoSwitch(SelectablePhases.P1, writeInterruption);
            _startup = false;
        }

        public async Task RecoverPhaseSwitch(Func<InterruptionState, bool> writeInterruption)
        {
            // Acts only on a switch that AbortPhaseSwitch left pending. It lifts the interruption
            // the same way the normal end does, but raises no phase event and signals no
            // contactor.
            if (!_isSwitching) return;
            
            Logger.Info("Charger connected: phase switch was aborted and is now recovered.");

            await _scheduler.DoOnce(() =>
            {
                // Abort Interruption
                if (!Interrupted)
                {
                    Logger.Debug("Deactivating Interruption.");
                    if (!writeInterruption(InterruptionState.Continued))
                    {
                        Logger.Error("Can't deactivate interruption. Charger is now marked as interrupted.");
                        Interrupted = true;
                    }
                }
                else
                {
                    Logger.Debug("Skipping Un-interruption because the charger was interrupted by other source.");
                }
                
                _isSwitching = false;
            });
            
            Logger.Info("Recovering finished.");
        }

        public async Task DoInterruption(InterruptionState state, Func<InterruptionState, bool> writeInterruption)
        {
            if (writeInterruption == null) return;

            await _scheduler.DoOnce(() =>
            {
                // During a switch the charger is already interrupted, so the request is only
                // stored here and is applied when the switch ends or recovers.
                if (_isSwitching)
                {
                    Logger.Info($"Changing Interruption to {state} is deferred because phase switch is in progress.");
                    Interrupted = state == InterruptionState.Interrupted;
                    return;
                }
                
                Logger.Debug($"Changing Interruption to {state}.");
                // Outside a switch, Interrupted follows the request only when the write succeeds.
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

        public event EventHandler<NumberOfSelectablePhasesEventArgs> NumberOfPhasesChanged;
        private void SendPhasesChangedEvent(SelectablePhasesState state)
        {
            NumberOfPhasesChanged?.Invoke(this, new NumberOfSelectablePhasesEventArgs(state));
        }

        
        public event EventHandler<ContactorEventArgs> SwitchContactorSignal;
        private void SendContactorSignal(SelectablePhases state)
        {
            var contactor = state == SelectablePhases.P1 ? ContactorState.P1 : ContactorState.P3;
            _contactorState = contactor;
            SwitchContactorSignal?.Invoke(this, new ContactorEventArgs(contactor));
        }
    }
}
