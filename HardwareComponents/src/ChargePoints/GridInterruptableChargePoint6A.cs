/*
 * Wraps a charge point so that a grid interruption throttles charging to 6 A instead of stopping
 * it, while a KNX interruption is passed straight to the device. During a grid interruption the
 * load current limits are replaced and the setpoint is capped at 6 A. The setpoint a user asks for
 * is kept in _targetChargingCurrentSetpoint so it can be restored on release. Setpoint requests
 * made through the wrapper and setpoint changes reported by the device both update that target
 * under one lock. A device reconnect reapplies the KNX state and either the capped or the target
 * setpoint.
 */
using log4net;
using System;
using System.Threading.Tasks;

namespace HardwareComponents.ChargePoints
{
    public sealed class GridInterruptableChargePoint6A : GridInterruptableChargePointBase
    {
        #region Members

        /// <summary>
        /// True while the grid interruption throttles the device; it decides whether setpoints go
        /// to the device or are only stored.
        /// </summary>
        private bool _interruptedGrid;
        private bool _interruptedKNX;

        /// <summary>
        /// Last setpoint requested by a user or reported by the device outside an interruption. It
        /// is null until one is known, and while null the setpoint is left untouched on interrupt,
        /// release and reconnect.
        /// </summary>
        private UnitValues.CurrentValue _targetChargingCurrentSetpoint;
        /// <summary>
        /// Limits to restore on grid Continued. They are read at construction and again on the
        /// first Interrupted of each interruption.
        /// </summary>
        private Interfaces.ChargePoints.CurrentLimits _lastCurrentLimits;

        /// <summary>
        /// Setpoint and limit applied while the grid interruption is active; setpoints above it are
        /// lowered, and those at or below it are left alone.
        /// </summary>
        private static readonly UnitValues.CurrentValue INTERRUPTION_CURRENT = new UnitValues.CurrentValue(6.0d); // A

        /// <summary>
        /// When true, grid Continued sets the target to 6 A instead of restoring the stored value,
        /// and the stored value is lost.
        /// </summary>
        private readonly bool _interruptionResetsToCurrent6A;

        private readonly object _interruptionLock = new object();

        #endregion
        #region Constructor 

        public GridInterruptableChargePoint6A(Interfaces.ChargePoints.IChargePoint baseChargePoint, bool interruptionResetsToCurrent6A = false) : base(baseChargePoint)
        {
            // Seeds the restore value in case Continued arrives before any Interrupted.
            _lastCurrentLimits = _base.LoadCurrentLimits;

            // Respond to changes without the wrapper triggering
            _base.ChargingCurrentSetpointChanged += BaseHasNewChargingCurrentSetpoint;
            // Used to reapply state when the device reports Connected.
            _base.ConnectedChanged += BaseHasNewConnectedState;
            _interruptionResetsToCurrent6A = interruptionResetsToCurrent6A;
        }

        public override void Dispose()
        {
            _base.ConnectedChanged -= BaseHasNewConnectedState;
            _base.ChargingCurrentSetpointChanged -= BaseHasNewChargingCurrentSetpoint;
            base.Dispose();
        }

        #endregion
        #region Events

        /// <summary>
        /// Holds the ChargingCurrentSetpointChanged subscribers. It is filled through the override,
        /// so device setpoint reports reach subscribers only through
        /// BaseHasNewChargingCurrentSetpoint.
        /// </summary>
        private event EventHandler<Events.ChargingCurrentEventArgs> ChargingCurrentSetpointEvent;

        /// <summary>
        /// A plain field-like event: the grid state is raised only by this wrapper and is never
        /// forwarded from the device.
        /// </summary>
        public override event EventHandler<Events.ChargePoints.InterruptionStateEventArgs> GridInterruptionStateChanged;

        private event EventHandler<Events.ChargePoints.InterruptionStateEventArgs> KnxInterruptionEvent;

        public override event EventHandler<Events.ChargePoints.InterruptionStateEventArgs> InterruptionStateChanged
        {
            add
            {
                // Each added handler also attaches BaseHasNewKnxInterruptionState to the device,
                // and each removal detaches one. Device reports are therefore filtered by the KNX
                // flag before they reach subscribers.
                _base.InterruptionStateChanged += BaseHasNewKnxInterruptionState;
                KnxInterruptionEvent += value;
            }
            remove
            {
                KnxInterruptionEvent -= value;
                _base.InterruptionStateChanged -= BaseHasNewKnxInterruptionState;
            }
        }

        /// <summary>
        /// Overrides the base pass-through so subscribers never attach to the device directly; the
        /// device's own 6 A resets during an interruption are not passed on.
        /// </summary>
        public override event EventHandler<Events.ChargingCurrentEventArgs> ChargingCurrentSetpointChanged
        {
            add
            {
                ChargingCurrentSetpointEvent += value;
            }
            remove
            {
                ChargingCurrentSetpointEvent -= value;
            }
        }

        #endregion
        #region Methods

        /// <summary>
        /// A grid interruption never switches the device's interruption state; it only changes the
        /// limits and the setpoint. The grid event is raised in both cases after the lock is
        /// released and any setpoint write has completed.
        /// </summary>
        public override async Task SwitchGridInterruptionState(InterruptionState state)
        {
            Task task = null;
            Events.ChargePoints.InterruptionStateEventArgs sendInterruptionStateEventArgs;

            lock (_interruptionLock)
            {
                switch (state)
                {
                    case InterruptionState.Interrupted:

                        // The limits are stored only on the first Interrupted, so a repeated
                        // Interrupted keeps the user's limits for Continued to restore.
                        if (!_interruptedGrid) _lastCurrentLimits = _base.LoadCurrentLimits;

                        _interruptedGrid = true;

                        // Keeps the stored Max and puts the 6 A constant in the other slot of the
                        // limits while interrupted.
                        _base.LoadCurrentLimits = new Interfaces.ChargePoints.CurrentLimits(INTERRUPTION_CURRENT, _lastCurrentLimits.Max);

                        // Only lower setpoint if it is currently set to something greater than 6A
                        if (_targetChargingCurrentSetpoint != null && _targetChargingCurrentSetpoint > INTERRUPTION_CURRENT)
                        {
                            Logger.Info("Switching ChargingCurrentSetpoint to 6A.");
                            // Example: a target of 16 A sets the device to 6 A and keeps 16 A as
                            // the target for Continued; a target of 5 A, or an unknown target,
                            // leaves the setpoint unchanged.
                            task = _base.SetChargingCurrentSetpoint(INTERRUPTION_CURRENT);
                        }
                        else
                        {
                            Logger.Info("Don't touch ChargingCurrentSetpoint because user defined value is unknown (the chargepoint isn't charging).");
                        }

                        sendInterruptionStateEventArgs = new Events.ChargePoints.InterruptionStateEventArgs(InterruptionState.Interrupted);
                        break;

                    case InterruptionState.Continued:

                        _interruptedGrid = false;

                        // Puts back the limits saved on the first Interrupted.
                        _base.LoadCurrentLimits = _lastCurrentLimits;

                        var msg = "Switching ChargingCurrentSetpoint back to value prior interruption";

                        if (_interruptionResetsToCurrent6A)
                        {
                            msg = "Switching ChargingCurrentSetpoint back to interruption limit value";
                            // Overwrites the stored user value, so later reconnects also use 6 A
                            // until a new setpoint arrives.
                            _targetChargingCurrentSetpoint = INTERRUPTION_CURRENT;
                        }

                        if (_targetChargingCurrentSetpoint != null)
                        {
                            Logger.Info($"{msg} ({_targetChargingCurrentSetpoint}).");
                            // Example: if the user asked for 10 A during the interruption, the
                            // target is 10 A and the device is set to 10 A now.
                            task = _base.SetChargingCurrentSetpoint(_targetChargingCurrentSetpoint);
                        }
                        else
                        {
                            Logger.Info("Don't touch ChargingCurrentSetpoint because user defined value is unknown (the chargepoint isn't charging).");
                        }

                        sendInterruptionStateEventArgs = new Events.ChargePoints.InterruptionStateEventArgs(InterruptionState.Continued);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException($"Unsupported InterruptionState '{state:g}'");
                }
            }

            // Awaited outside the lock, so subscribers run without it held.
            if (task != null) await task;
            OnGridInterruptionStateChanged(sendInterruptionStateEventArgs);
        }

        /// <summary>
        /// Forwards a KNX interruption to the device unchanged. The flag is kept only to restore
        /// the state on reconnect and to filter device reports. The KNX event is raised after the
        /// device call completes.
        /// </summary>
        public override async Task SwitchInterruptionState(InterruptionState state)
        {
            Events.ChargePoints.InterruptionStateEventArgs sendInterruptionStateEventArgs;
            Task task;

            lock (_interruptionLock)
            {
                switch (state)
                {
                    case InterruptionState.Interrupted:
                        Logger.Info("Chargepoint is now interrupted by Knx.");
                        _interruptedKNX = true;

                        task = _base.SwitchInterruptionState(state);

                        sendInterruptionStateEventArgs = new Events.ChargePoints.InterruptionStateEventArgs(state);
                        break;

                    case InterruptionState.Continued:
                        Logger.Info("Chargepoint KNX interruption is released.");
                        _interruptedKNX = false;

                        task = _base.SwitchInterruptionState(state);

                        sendInterruptionStateEventArgs = new Events.ChargePoints.InterruptionStateEventArgs(state);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException($"Unsupported InterruptionState '{state:g}'");
                }
            }

            await task;
            OnInterruptionStateChanged(sendInterruptionStateEventArgs);
        }

        /// <summary>
        /// Always records the request as the new target. Outside an interruption the request goes
        /// to the device, and subscribers learn of it from the device's report. During one, the
        /// device stays at 6 A and subscribers get the requested value at once. Example:
        /// interrupted, a request for 10 A leaves the device untouched, sets the target to 10 A and
        /// raises an event with 10 A.
        /// </summary>
        public override async Task SetChargingCurrentSetpoint(UnitValues.CurrentValue setpoint)
        {
            Task task = null;

            Events.ChargingCurrentEventArgs sendChargingCurrentEventArgs = null;

            lock (_interruptionLock)
            {
                _targetChargingCurrentSetpoint = setpoint;

                if (!_interruptedGrid)
                {
                    task = _base.SetChargingCurrentSetpoint(setpoint);
                }
                else
                {
                    Logger.Info($"Currently interrupted, ChargingCurrentSetpoint will be set after interruption to {setpoint}");

                    sendChargingCurrentEventArgs = new Events.ChargingCurrentEventArgs(setpoint);
                }
            }

            if (task != null) await task;
            if (sendChargingCurrentEventArgs != null) OnChargingCurrentSetpointChanged(sendChargingCurrentEventArgs);
        }

        private void BaseHasNewChargingCurrentSetpoint(object caller, Events.ChargingCurrentEventArgs e)
        {
            var sendChagingCurrentSetpointChangedEvent = false;

            lock (_interruptionLock)
            {
                // Outside an interruption every report becomes the target and is forwarded. During
                // one, reports of 6 A or less, such as the echo of the reset below, change nothing
                // and are not forwarded.
                if (!_interruptedGrid)
                {
                    _targetChargingCurrentSetpoint = e.Value;

                    sendChagingCurrentSetpointChangedEvent = true;
                }
                else
                {
                    // Lower the setpoint if it is greater than the 6A limit enforced by the interruption
                    if (e.Value > INTERRUPTION_CURRENT)
                    {
                        Logger.Info($"ChargingCurrentSetpoint was changed on chargepoint. Reset to 6A. Will set setpoint after interruption to new value ({e.Value})");

                        // A change made at the device is taken as the new user value, to be
                        // restored on Continued, and the device is pushed back to 6 A. That
                        // write's task isn't awaited, so the handler returns without waiting for
                        // it.
                        _targetChargingCurrentSetpoint = e.Value;

                        _base.SetChargingCurrentSetpoint(INTERRUPTION_CURRENT);

                        sendChagingCurrentSetpointChangedEvent = true;
                    }
                }
            }

            // Raised after the lock so subscriber code does not run inside it.
            if (sendChagingCurrentSetpointChangedEvent) OnChargingCurrentSetpointChanged(e);
        }

        /// <summary>
        /// On Connected, reapplies the KNX state to the device and then the grid setpoint. The
        /// setpoint is 6 A if interrupted and the target is higher, or the target itself if not
        /// interrupted, and nothing when the target is unknown. Both tasks are started under the
        /// lock and waited on outside it, blocking the event thread.
        /// </summary>
        private void BaseHasNewConnectedState(object caller, Events.ChargePoints.ConnectedEventArgs e)
        {
            if (e.Value.Equals(Events.ChargePoints.ConnectedEventArgs.ConnectedState.Connected))
            {
                Task knxTask = null;
                Task gridTask = null;

                lock (_interruptionLock)
                {
                    // restore knx interruption. If knx interruption has not been set, it will not be activated
                    if (_interruptedKNX)
                    {
                        Logger.Info("Reconnected, KNX Interruption is restored.");
                        knxTask = _base.SwitchInterruptionState(InterruptionState.Interrupted);
                    }
                    else
                    {
                        Logger.Debug("Reconnected, KNX Interruption is released.");
                        knxTask = _base.SwitchInterruptionState(InterruptionState.Continued);
                    }

                    if (_interruptedGrid)
                    {
                        if (_targetChargingCurrentSetpoint != null && _targetChargingCurrentSetpoint > INTERRUPTION_CURRENT)
                        {
                            Logger.Debug("Chargepoint reconnected, reset to 6A.");
                            gridTask = _base.SetChargingCurrentSetpoint(INTERRUPTION_CURRENT);
                        };
                    }
                    else
                    {
                        if (_targetChargingCurrentSetpoint != null)
                        {
                            Logger.Debug($"Chargepoint reconnected, setting ChargingCurrentSetpoint to the pre-interrupted value {_targetChargingCurrentSetpoint}.");
                            gridTask = _base.SetChargingCurrentSetpoint(_targetChargingCurrentSetpoint);
                        }
                    }
                }
                
                if(knxTask != null) knxTask.Wait();
                if(gridTask != null) gridTask.Wait();
            }
        }

        /// <summary>
        /// Passes a device interruption report to KNX subscribers only when it matches
        /// _interruptedKNX.
        /// </summary>
        private void BaseHasNewKnxInterruptionState(object caller, Events.ChargePoints.InterruptionStateEventArgs e)
        {
            if (_interruptedKNX == e.Value.Equals(InterruptionState.Interrupted))
            {
                OnInterruptionStateChanged(e);
            }
        }

        private void OnGridInterruptionStateChanged(Events.ChargePoints.InterruptionStateEventArgs e)
        {
            if (GridInterruptionStateChanged != null) GridInterruptionStateChanged(this, e);
        }

        private void OnInterruptionStateChanged(Events.ChargePoints.InterruptionStateEventArgs e)
        {
            if (KnxInterruptionEvent != null) KnxInterruptionEvent(this, e);
        }

        private void OnChargingCurrentSetpointChanged(Events.ChargingCurrentEventArgs e)
        {
            if (ChargingCurrentSetpointEvent != null) ChargingCurrentSetpointEvent(this, e);
        }
        #endregion
    }
}
