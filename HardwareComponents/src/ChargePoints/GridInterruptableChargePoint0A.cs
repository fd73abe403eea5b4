/*
 * Wraps a charge point so that two separate interruption sources, a grid signal and a KNX signal,
 * share one hardware interruption on the wrapped device. Each source keeps its own flag. The
 * device is switched only when the combined state would change; otherwise the wrapper raises that
 * source's event itself, since the device will report nothing. Both public interruption events are
 * fed by one shared subscription to the device's InterruptionStateChanged, counted in
 * _baseConnected. A device reconnect reapplies the combined state, and every flag update happens
 * under one lock.
 */
using log4net;
using System;
using System.Threading.Tasks;

namespace HardwareComponents.ChargePoints
{
    public sealed class GridInterruptableChargePoint0A : GridInterruptableChargePointBase
    {
        #region Members

        /// <summary>
        /// True while a KNX interruption is requested; together with _interruptedGrid it forms the
        /// combined state, and the device is interrupted when either flag is set.
        /// </summary>
        private bool _interruptedKNX;
        private bool _interruptedGrid;
        /// <summary>
        /// Number of handlers attached through either public interruption event. The device
        /// subscription is added when this goes from 0 to 1 and removed when it returns to 0.
        /// Example: one grid and one KNX subscriber give 2, and removing both drops the device
        /// subscription.
        /// </summary>
        private int _baseConnected;

        /// <summary>
        /// Guards both flags, so the check-then-switch decisions in the switch methods and the
        /// reconnect handler always see a consistent pair.
        /// </summary>
        private readonly object _interruptionLock = new object();
        #endregion
        #region Constructor 

        public GridInterruptableChargePoint0A(Interfaces.ChargePoints.IChargePoint baseChargePoint) : base(baseChargePoint)
        {
            // Kept for the wrapper's whole life so a reconnect can restore the interruption;
            // Dispose removes it before disposing the device.
            _base.ConnectedChanged += BaseHasNewConnectedState;
        }

        public override void Dispose()
        {
            _base.ConnectedChanged -= BaseHasNewConnectedState;
            base.Dispose();
        }

        #endregion
        #region Events

        /// <summary>
        /// Holds the GridInterruptionStateChanged subscribers, kept apart from the KNX list so each
        /// group can be raised on its own.
        /// </summary>
        private event EventHandler<Events.ChargePoints.InterruptionStateEventArgs> GridInterruptionEvent;

        private event EventHandler<Events.ChargePoints.InterruptionStateEventArgs> KnxInterruptionEvent;

        public override event EventHandler<Events.ChargePoints.InterruptionStateEventArgs> GridInterruptionStateChanged
        {
            add
            {
                // The first subscriber of either event attaches the single shared device handler.
                if (_baseConnected == 0) _base.InterruptionStateChanged += BaseHasNewInterruptionState;
                _baseConnected++;
                GridInterruptionEvent += value;
            }
            remove
            {
                GridInterruptionEvent -= value;
                _baseConnected--;
                if (_baseConnected == 0) _base.InterruptionStateChanged -= BaseHasNewInterruptionState;
            }
        }

        public override event EventHandler<Events.ChargePoints.InterruptionStateEventArgs> InterruptionStateChanged
        {
            add
            {
                if (_baseConnected == 0) _base.InterruptionStateChanged += BaseHasNewInterruptionState;
                _baseConnected++;
                KnxInterruptionEvent += value;
            }
            remove
            {
                KnxInterruptionEvent -= value;
                _baseConnected--;
                if (_baseConnected == 0) _base.InterruptionStateChanged -= BaseHasNewInterruptionState;
            }
        }

        #endregion
        #region Methods

        /// <summary>
        /// Handles the grid source. Interrupted switches the device only if neither source already
        /// holds it; otherwise only the flag is set. Continued releases the device only when the
        /// grid holds it and KNX does not; in every other case the flag is cleared and the device
        /// is left alone. Example: with KNX active, grid Interrupted makes no device call, and grid
        /// subscribers get Interrupted directly.
        /// </summary>
        public override async Task SwitchGridInterruptionState(InterruptionState state)
        {
            Task task = null;
            Events.ChargePoints.InterruptionStateEventArgs sendInterruptionStateEventArgs = null;

            lock (_interruptionLock)
            {
                switch (state)
                {
                    case InterruptionState.Interrupted:
                        if (!_interruptedGrid && !_interruptedKNX)
                        {
                            Logger.Info("Chargepoint is now interrupted by GridInterruption.");
                            _interruptedGrid = true;
                            task = _base.SwitchInterruptionState(state);
                        }
                        else
                        {
                            Logger.Info("Chargepoint is already interrupted.");
                            _interruptedGrid = true;
                            // The device is already interrupted and will emit no change, so the
                            // grid event is raised from here instead.
                            sendInterruptionStateEventArgs = new Events.ChargePoints.InterruptionStateEventArgs(InterruptionState.Interrupted);
                        }
                        break;
                    case InterruptionState.Continued:
                        if (_interruptedGrid && !_interruptedKNX)
                        {
                            Logger.Info("Chargepoint interruption is released.");
                            _interruptedGrid = false;
                            task = _base.SwitchInterruptionState(state);
                        }
                        else
                        {
                            Logger.Info("Chargepoint is still interrupted by KNX.");
                            _interruptedGrid = false;
                            // The device is not switched, so no device report follows; the
                            // Continued event is raised here instead.
                            sendInterruptionStateEventArgs = new Events.ChargePoints.InterruptionStateEventArgs(InterruptionState.Continued);
                        }
                        break;
                    default:
                        throw new ArgumentOutOfRangeException($"Unsupported InterruptionState '{state:g}'");
                }
            }

            // The await and the event both run after the lock is released, so device I/O and
            // subscriber code never run while _interruptionLock is held.
            if (task != null) await task;
            if (sendInterruptionStateEventArgs != null) OnGridInterruptionStateChanged(sendInterruptionStateEventArgs);
        }

        /// <summary>
        /// Does the same as the grid method for the KNX source, except that Continued checks only
        /// the grid flag. It releases the device whenever the grid flag is clear, whatever the
        /// previous KNX flag was.
        /// </summary>
        public override async Task SwitchInterruptionState(InterruptionState state)
        {
            Task task = null;
            Events.ChargePoints.InterruptionStateEventArgs sendInterruptionStateEventArgs = null;

            lock (_interruptionLock)
            {
                switch (state)
                {
                    case InterruptionState.Interrupted:
                        if (!_interruptedGrid && !_interruptedKNX)
                        {
                            Logger.Info("Chargepoint is now interrupted by Knx.");
                            _interruptedKNX = true;
                            task = _base.SwitchInterruptionState(state);
                        }
                        else
                        {
                            Logger.Info("Chargepoint is already interrupted.");
                            _interruptedKNX = true;
                            sendInterruptionStateEventArgs = new Events.ChargePoints.InterruptionStateEventArgs(InterruptionState.Interrupted);
                        }
                        break;
                    case InterruptionState.Continued:
                        if (!_interruptedGrid)
                        {
                            Logger.Info("Chargepoint interruption is released.");
                            _interruptedKNX = false;
                            task = _base.SwitchInterruptionState(state);
                        }
                        else
                        {
                            Logger.Info("Chargepoint is still interrupted by GridInterruption.");
                            _interruptedKNX = false;
                            sendInterruptionStateEventArgs = new Events.ChargePoints.InterruptionStateEventArgs(InterruptionState.Continued);
                        }
                        break;
                    default:
                        throw new ArgumentOutOfRangeException($"Unsupported InterruptionState '{state:g}'");
                }
            }

            if (task != null) await task;
            if (sendInterruptionStateEventArgs != null) OnInterruptionStateChanged(sendInterruptionStateEventArgs);
        }

        /// <summary>
        /// Refuses only a switch to Started while the grid flag is set, returning a completed task
        /// and sending nothing. Other states, and any state during a KNX-only interruption, pass to
        /// the device.
        /// </summary>
        public override async Task SwitchOperationState(OperatingState state)
        {
            lock (_interruptionLock)
            {
                if (_interruptedGrid && state.Equals(OperatingState.Started))
                {
                    Logger.Info("GridInterruption active. OperationState switch not possible.");
                    return;
                }
            }

            await _base.SwitchOperationState(state);
        }

        private void BaseHasNewConnectedState(object caller, Events.ChargePoints.ConnectedEventArgs e)
        {
            if (e.Value.Equals(Events.ChargePoints.ConnectedEventArgs.ConnectedState.Connected))
            {
                // On Connected the combined flag state is pushed to the device again: Interrupted
                // if either source holds it, otherwise Continued.
                Task t;
                lock (_interruptionLock)
                {
                    // Only activate the interruption if one is active
                    if (_interruptedGrid || _interruptedKNX)
                    {
                        Logger.Info("Reconnected, Interruption is restored.");
                        t = _base.SwitchInterruptionState(InterruptionState.Interrupted);
                    }
                    else
                    {
                        Logger.Debug("Reconnected, Interruption is released.");
                        t = _base.SwitchInterruptionState(InterruptionState.Continued);
                    }
                }
                // Waits outside the lock, blocking the event-raising thread until the device call
                // finishes.
                t.Wait();
            }
        }

        /// <summary>
        /// Routes the device's own state reports. Each subscriber group gets a report only when it
        /// matches that source's flag. Example: Interrupted with KNX set and grid clear reaches
        /// only KNX subscribers; Continued with both flags clear reaches both groups.
        /// </summary>
        private void BaseHasNewInterruptionState(object caller, Events.ChargePoints.InterruptionStateEventArgs e)
        {
            if (_interruptedKNX == e.Value.Equals(InterruptionState.Interrupted))
            {
                OnInterruptionStateChanged(e);
            }

            if (_interruptedGrid == e.Value.Equals(InterruptionState.Interrupted))
            {
                OnGridInterruptionStateChanged(e);
            }
        }

        private void OnGridInterruptionStateChanged(Events.ChargePoints.InterruptionStateEventArgs e)
        {
            // Does nothing when there are no subscribers.
            if (GridInterruptionEvent != null) GridInterruptionEvent(this, e);
        }

        private void OnInterruptionStateChanged(Events.ChargePoints.InterruptionStateEventArgs e)
        {
            if (KnxInterruptionEvent != null) KnxInterruptionEvent(this, e);
        }
        #endregion
    }
}
