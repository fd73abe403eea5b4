using System;
using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponentsShared.Events;
using log4net;
using Schedulers;
using UnitValues;

namespace HardwareComponents.ChargePoints
{
    /// <summary>
    /// Reports the current setpoint as the highest-phase current while started and zero while
    /// stopped, and always reports the charging state as active.
    /// </summary>
    public class HighestPhaseEqualsSetpointSimulation : IHighestPhaseEqualsSetpointSimulation
    {
        public HighestPhaseEqualsSetpointSimulation(ILog logger)
        {
            Logger = logger;
        }

        private ILog Logger { get; }

        private OperatingState _chargingState;
        private event EventHandler<CurrentEventArgs>? ChargingCurrentHighestPhaseValueChangedInternal;
        private CurrentValue _chargingCurrentSetpoint = CurrentValue.CurrentZero;
        /// <summary>
        /// Non-null only while at least one handler is subscribed, so setpoint and state updates
        /// fire nothing until someone listens.
        /// </summary>
        private Action? _simulateChargingCurrentSetpointAsHighestPhaseAction;
        private readonly object _chargingCurrentChangedSimulationLock = new object();

        public void UpdateChargingState(OperatingState chargingState)
        {
            //LOCK: Try to lock because SimulateChargingCurrentSetpointAsHighestPhaseAction can be null.
            lock (_chargingCurrentChangedSimulationLock)
            {
                _chargingState = chargingState;
                _simulateChargingCurrentSetpointAsHighestPhaseAction?.Invoke();
            }

            // Raised outside the lock, so its handlers cannot block subscription changes.
            OnChargingCompletedStateChanged();
        }

        public void UpdateChargingCurrentSetpoint(CurrentValue chargingCurrentSetpoint)
        {
            //LOCK: Try to lock because SimulateChargingCurrentSetpointAsHighestPhaseAction can be null.
            lock (_chargingCurrentChangedSimulationLock)
            {
                _chargingCurrentSetpoint = chargingCurrentSetpoint;
                _simulateChargingCurrentSetpointAsHighestPhaseAction?.Invoke();
            }
        }

        /// <summary>
        /// The connection value is ignored; any connection change only re-signals that charging is
        /// active.
        /// </summary>
        public void UpdateCarConnection(CarConnection carConnection)
        {
            OnChargingCompletedStateChanged();
        }


        public event EventHandler<ChargingCompletedStateEventArgs>? ChargingCompletedStateChanged;

        /// <summary>
        /// Add an event onto the event, will simulated the missing charging current setpoint feedback events.
        /// </summary>
        /// <remarks>
        /// Lock is required here, otherwise it can cause this exceptions from EventHandlerHelper.CallEvent:
        /// {"MessageText":"Object reference not set to an instance of an object."}}
        /// {"ClassName":"System.NullReferenceException","Message":"Object reference not set to an instance of an object.",
        /// </remarks>
        public event EventHandler<CurrentEventArgs>? ChargingCurrentHighestPhaseValueChanged
        {
            add
            {
                lock (_chargingCurrentChangedSimulationLock)
                {
                    // ??= keeps the first assigned delegate, so repeated subscriptions do not
                    // replace it.
                    _simulateChargingCurrentSetpointAsHighestPhaseAction ??= SimulateChargingCurrentSetpointAsHighestPhase;
                    ChargingCurrentHighestPhaseValueChangedInternal += value;
                }
            }
            remove 
            {
                lock (_chargingCurrentChangedSimulationLock)
                {
                    ChargingCurrentHighestPhaseValueChangedInternal -= value;
                    // Clearing the action once the last handler leaves stops simulated events from
                    // being produced with no listener.
                    if (ChargingCurrentHighestPhaseValueChangedInternal == null)
                    {
                        _simulateChargingCurrentSetpointAsHighestPhaseAction = null;
                    }
                }
            }
        }

        /// <summary>
        /// Fix for simulated charge point implementation: simulate 'ChargingCurrentHighestPhaseValueChangedInternal' based on the 'ChargingCurrentSetpoint'. <br />
        /// This is used for throttling simulation (FMEA tests)
        /// </summary>
        private void SimulateChargingCurrentSetpointAsHighestPhase()
        {
            // In the ABB charge point we don't receive any feedback about the current value. We assume that our command was us as setpoint as percentage.
            // Always re-fire event, to trigger updated of measurements, especially when the car was disconnected. 
            switch (_chargingState)
            {
                case OperatingState.Stopped:
                    Logger.Debug($"{_chargingState:G}: Forward {CurrentValue.CurrentZero.ToAmpereString()} as highest phase");
                    OnChargingCurrentHighestPhaseValueChanged(new CurrentEventArgs(CurrentValue.CurrentZero));
                    break;
                case OperatingState.Started:
                    Logger.Debug($"{_chargingState:G}: Forward {_chargingCurrentSetpoint} as highest phase");
                    OnChargingCurrentHighestPhaseValueChanged(new CurrentEventArgs(_chargingCurrentSetpoint));
                    break;
                default:
                    // Any state other than Stopped or Started throws from inside the caller's
                    // lock, before the completed-state event is raised.
                    throw new ArgumentOutOfRangeException();
            }

            // Simulate actual feedback from charge point as 'charging completed' is now different.
            OnChargingCompletedStateChanged();
        }


        private void OnChargingCurrentHighestPhaseValueChanged(CurrentEventArgs args)
        {
            ChargingCurrentHighestPhaseValueChangedInternal?.Invoke(this, args);
        }

        protected virtual void OnChargingCompletedStateChanged()
        {
            // Always reports ChargingActive, whatever the charging state or car connection.
            ChargingCompletedStateChanged?.Invoke(this, new ChargingCompletedStateEventArgs(ChargingCompletedState.ChargingActive));
        }
    }
}
