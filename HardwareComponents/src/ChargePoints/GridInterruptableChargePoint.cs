/*
 * Wraps an IChargePoint, passes most members and events straight through to it, and adds
 * interruption bookkeeping for four sources: KNX, load management, emergency and grid. Grid
 * interruption works in one of two modes. In Interrupt0A, grid is one more source that switches
 * the base interruption state. In Interrupt6A, the base current limits and setpoint are clamped to
 * 6 A and the wanted setpoint is restored afterwards. Flags, the saved limits and the target
 * setpoint are shared under one lock. Base tasks start inside the lock and are awaited, and events
 * raised, after it is released. Handlers on the base's connection, interruption and setpoint
 * events reapply the stored state, and Dispose detaches them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponentsShared;
using HardwareComponentsShared.DataTypes;
using HardwareComponentsShared.Events;
using log4net;
using ModbusCommunicationManager;
using ModbusCommunicationManager.Interfaces;
using UnitValues;

namespace HardwareComponents.ChargePoints;

public class GridInterruptableChargePoint
    : IGridInterruptableChargePoint
{
    /// <param name="interruptionResetsToMinLimit">if true the charging current setpoint is reset to the minimum limit when a grid interruption ends, default is false.</param>
    public GridInterruptableChargePoint(IChargePoint baseChargePoint, GridInterruptionType gridInterruptionType, bool interruptionResetsToMinLimit = false)
    {
        // Set first, because the 6A branch below and several event accessors read it.
        GridInterruptionType = gridInterruptionType;
        _base = baseChargePoint;
        Logger = LogManager.GetLogger(FullName + ": Grid-Interruption: ");
        // Taken from the base limits once, at construction, before any 6A interruption can narrow
        // them.
        EtsLoadCurrentLimits = new CurrentLimitsImmutable(_base.LoadCurrentLimits);
            
        // Both handlers stay attached for the wrapper's lifetime and are detached in Dispose.
        _base.ConnectedChanged += BaseHasNewConnectedState;
        _base.InterruptionStateChanged += BaseHasNewInterruptionState;

        // Only 6A mode remembers limits, watches device setpoint changes and honours the
        // reset-to-min option. In 0A mode that option stays false.
        if (GridInterruptionType == GridInterruptionType.Interrupt6A)
        {
            _lastCurrentLimits.ChangeTo(_base.LoadCurrentLimits);
            _base.ChargingCurrentSetpointChanged += BaseHasNewChargingCurrentSetpoint;
            _interruptionResetsToMinLimit = interruptionResetsToMinLimit;
        }
    }
    
    private readonly IChargePoint _base;

    /// <summary>
    /// Guards the four flags, _targetChargingCurrentSetpoint, _lastCurrentLimits and changes to the
    /// base limits.
    /// </summary>
    private readonly Object _interruptionLock = new();
    /// <summary>
    /// The device counts as interrupted while any of these is set. The grid flag only counts in 0A
    /// mode, see DeviceShallBeInterrupted.
    /// </summary>
    private bool _interruptedKnx;
    private bool _interruptedLm;
    private bool _interruptedEmergency;
    private bool _interruptedGrid;
    /// <summary>
    /// Setpoint to apply when a 6A interruption ends or the device reconnects. It stays null until
    /// a caller or the device supplies one, and null means nothing is restored.
    /// </summary>
    private CurrentValue _targetChargingCurrentSetpoint;

    /// <summary>
    /// Contains the current data of charge point, should only be changed during the grid interruption times.
    /// </summary>
    private readonly CurrentLimits _lastCurrentLimits = new();
    /// <summary>
    /// Defines if the current should be reset to the min limit
    /// </summary>
    private readonly bool _interruptionResetsToMinLimit;
    /// <summary>
    /// Used as both min and max limit, and as the setpoint ceiling, during a 6A grid interruption.
    /// </summary>
    private static readonly CurrentValue InterruptionCurrent = new Ampere(6);

    public GridInterruptionType GridInterruptionType { get; }
    public ModbusIndividualAddress ClientId => _base.ClientId;
    private ILog Logger { get; }
    public string FullName => _base.FullName;
    /// <summary>
    /// Returns the base's live limits object, which 6A interruption rewrites in place.
    /// </summary>
    CurrentLimits IChargePoint.LoadCurrentLimits => _base.LoadCurrentLimits;
    public CurrentLimitsImmutable EtsLoadCurrentLimits { get; }

    public GridInterruptionType InterruptionType => GridInterruptionType;

    public Type GetChargePointType()
    {
        return _base.GetChargePointType();
    }

    public Type GetElectricMeterType()
    {
        return _base.GetElectricMeterType();
    }

    public PhaseRotation GetPhaseRotation()
    {
        return _base.GetPhaseRotation();
    }
        
    #region events

    /// <summary>
    /// Private backing events. The public accessors route subscriptions here so the wrapper raises
    /// them itself, with itself as sender, instead of passing the base's events through.
    /// </summary>
    private event EventHandler<InterruptionStateEventArgs> KnxInterruptionEvent;
    private event EventHandler<InterruptionStateEventArgs> LoadmanagementInterruptionEvent;
    private event EventHandler<InterruptionStateEventArgs> LoadmanagementEmergencyInterruptionEvent;
    private event EventHandler<InterruptionStateEventArgs> GridInterruptionEvent;

    public event EventHandler<InterruptionStateEventArgs> GridInterruptionStateChanged
    {
        add => GridInterruptionEvent += value;
        remove => GridInterruptionEvent -= value;
    }

    public event EventHandler<InterruptionStateEventArgs> GridInterruption0AStateChanged
    {
        // Outside 0A mode the subscription is silently dropped, so such handlers never fire. In 0A
        // mode it shares the same backing event as GridInterruptionStateChanged.
        add { if (GridInterruptionType == GridInterruptionType.Interrupt0A) GridInterruptionEvent += value; }
        remove { if (GridInterruptionType == GridInterruptionType.Interrupt0A) GridInterruptionEvent -= value; }
    }

    public virtual event EventHandler<InterruptionStateEventArgs> LoadManagementInterruptionStateChanged
    {
        add => LoadmanagementInterruptionEvent += value;
        remove => LoadmanagementInterruptionEvent -= value;
    }

    public virtual event EventHandler<InterruptionStateEventArgs> LoadManagementEmergencyInterruptionStateChanged
    {
        add => LoadmanagementEmergencyInterruptionEvent += value;
        remove => LoadmanagementEmergencyInterruptionEvent -= value;
    }

    public void SetEnergyConsumptionTotal(EnergyValue value)
    {
        _base.SetEnergyConsumptionTotal(value);
    }

    public virtual event EventHandler<FaultStateEventArgs> FaultStateChanged
    {
        add => _base.FaultStateChanged += value;
        remove => _base.FaultStateChanged -= value;
    }
    public virtual event EventHandler<StatusEventArgs> StatusChanged
    {
        add => _base.StatusChanged += value;
        remove => _base.StatusChanged -= value;
    }
    public virtual event EventHandler<CarConnectionEventArgs> CarConnectionChanged
    {
        add => _base.CarConnectionChanged += value;
        remove => _base.CarConnectionChanged -= value;
    }
    public virtual event EventHandler<OperatingStateEventArgs> ChargingStateChanged
    {
        add => _base.ChargingStateChanged += value;
        remove => _base.ChargingStateChanged -= value;
    }
    public virtual event EventHandler<ChargingCompletedStateEventArgs> ChargingCompletedStateChanged
    {
        add => _base.ChargingCompletedStateChanged += value;
        remove => _base.ChargingCompletedStateChanged -= value;
    }
    public event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged
    {
        // Backed by the KNX event, which SwitchInterruptionState and BaseHasNewInterruptionState
        // raise.
        add => KnxInterruptionEvent += value;
        remove => KnxInterruptionEvent -= value;
    }
    public event EventHandler<NumberOfSelectablePhasesEventArgs> NumberOfPhasesChanged
    {
        add => _base.NumberOfPhasesChanged += value;
        remove => _base.NumberOfPhasesChanged -= value;
    }
    public event EventHandler<ContactorEventArgs> SwitchContactorSignal
    {
        add => _base.SwitchContactorSignal += value;
        remove => _base.SwitchContactorSignal -= value;
    }
        
    private event EventHandler<CurrentEventArgs> ChargingCurrentSetpointEvent;
    public event EventHandler<CurrentEventArgs> ChargingCurrentSetpointChanged
    {
        add
        {
            // In 0A mode setpoint changes come straight from the base. In 6A mode listeners
            // receive only what BaseHasNewChargingCurrentSetpoint forwards, plus the deferred
            // values raised by SetChargingCurrentSetpoint.
            if (GridInterruptionType == GridInterruptionType.Interrupt0A)
                _base.ChargingCurrentSetpointChanged += value;
            else
                ChargingCurrentSetpointEvent += value;
        }
        remove
        {
            if (GridInterruptionType == GridInterruptionType.Interrupt0A)
                _base.ChargingCurrentSetpointChanged -= value;
            else
                ChargingCurrentSetpointEvent -= value;
        }
    }
    public virtual event EventHandler<CurrentEventArgs> ChargingCurrentSumChanged
    {
        add => _base.ChargingCurrentSumChanged += value;
        remove => _base.ChargingCurrentSumChanged -= value;
    }
    public virtual event EventHandler<CurrentEventArgs> ChargingCurrentHighestPhaseValueChanged
    {
        add => _base.ChargingCurrentHighestPhaseValueChanged += value;
        remove => _base.ChargingCurrentHighestPhaseValueChanged -= value;
    }
    public virtual event EventHandler<CurrentEventArgs> ChargingCurrentL1Changed
    {
        add => _base.ChargingCurrentL1Changed += value;
        remove => _base.ChargingCurrentL1Changed -= value;
    }
    public virtual event EventHandler<CurrentEventArgs> ChargingCurrentL2Changed
    {
        add => _base.ChargingCurrentL2Changed += value;
        remove => _base.ChargingCurrentL2Changed -= value;
    }
    public virtual event EventHandler<CurrentEventArgs> ChargingCurrentL3Changed
    {
        add => _base.ChargingCurrentL3Changed += value;
        remove => _base.ChargingCurrentL3Changed -= value;
    }
    public virtual event EventHandler<PowerEventArgs> ChargingPowerSumChanged
    {
        add => _base.ChargingPowerSumChanged += value;
        remove => _base.ChargingPowerSumChanged -= value;
    }
    public virtual event EventHandler<PowerEventArgs> ChargingPowerL1Changed
    {
        add => _base.ChargingPowerL1Changed += value;
        remove => _base.ChargingPowerL1Changed -= value;
    }
    public virtual event EventHandler<PowerEventArgs> ChargingPowerL2Changed
    {
        add => _base.ChargingPowerL2Changed += value;
        remove => _base.ChargingPowerL2Changed -= value;
    }
    public virtual event EventHandler<PowerEventArgs> ChargingPowerL3Changed
    {
        add => _base.ChargingPowerL3Changed += value;
        remove => _base.ChargingPowerL3Changed -= value;
    }
    public virtual event EventHandler<EnergyEventArgs> EnergyConsumptionLastChargeChanged
    {
        add => _base.EnergyConsumptionLastChargeChanged += value;
        remove => _base.EnergyConsumptionLastChargeChanged -= value;
    }
    public virtual event EventHandler<EnergyEventArgs> EnergyConsumptionTotalChanged
    {
        add => _base.EnergyConsumptionTotalChanged += value;
        remove => _base.EnergyConsumptionTotalChanged -= value;
    }
    public virtual event EventHandler<TimeSpanEventArgs> TimeStampStartChargingChanged
    {
        add => _base.TimeStampStartChargingChanged += value;
        remove => _base.TimeStampStartChargingChanged -= value;
    }
    public virtual event EventHandler<TimeSpanEventArgs> TimeStampEndChargingChanged
    {
        add => _base.TimeStampEndChargingChanged += value;
        remove => _base.TimeStampEndChargingChanged -= value;
    }
    public virtual event EventHandler<TimeSpanEventArgs> LastChargingDurationChanged
    {
        add => _base.LastChargingDurationChanged += value;
        remove => _base.LastChargingDurationChanged -= value;
    }
    public virtual event EventHandler<CarIDEventArgs> CarIDChanged
    {
        add => _base.CarIDChanged += value;
        remove => _base.CarIDChanged -= value;
    }
    public virtual event EventHandler<SerialNumberEventArgs> SerialNumberChanged
    {
        add => _base.SerialNumberChanged += value;
        remove => _base.SerialNumberChanged -= value;
    }
    public virtual event EventHandler<FirmwareVersionEventArgs> FirmwareVersionChanged
    {
        add => _base.FirmwareVersionChanged += value;
        remove => _base.FirmwareVersionChanged -= value;
    }
    public virtual event EventHandler<TemperatureEventArgs> InternalTemperatureChanged
    {
        add => _base.InternalTemperatureChanged += value;
        remove => _base.InternalTemperatureChanged -= value;
    }
    public virtual event EventHandler<TemperatureWarningEventArgs> TemperatureWarningChanged
    {
        add => _base.TemperatureWarningChanged += value;
        remove => _base.TemperatureWarningChanged -= value;
    }
    public virtual event EventHandler<RFIDEventArgs> RFIDTagChanged
    {
        add => _base.RFIDTagChanged += value;
        remove => _base.RFIDTagChanged -= value;
    }
    public virtual event EventHandler<ConnectedEventArgs> ConnectedChanged
    {
        add => _base.ConnectedChanged += value;
        remove => _base.ConnectedChanged -= value;
    }

    #endregion

    #region base overrides

    public virtual void Dispose()
    {
        // Detaches exactly the handlers the constructor attached; the 6A check mirrors the
        // constructor. Then it disposes the wrapped charge point.
        _base.InterruptionStateChanged -= BaseHasNewInterruptionState;
        _base.ConnectedChanged -= BaseHasNewConnectedState;
        if (GridInterruptionType == GridInterruptionType.Interrupt6A)
        {
            _base.ChargingCurrentSetpointChanged -= BaseHasNewChargingCurrentSetpoint;
        }

        _base.Dispose();
    }

    public virtual void InitModbusConnection(IModbusCommunicationManager commManager)
    {
        _base.InitModbusConnection(commManager);
    }

    public async Task SetChargingCurrentSetpoint(CurrentValue setpoint)
    {
        // In 6A mode the request is recorded as the target. While grid-interrupted it is held
        // back, so the device stays at 6 A, and listeners are told the new value directly. For
        // example, setting 16 A during an interruption keeps the device at 6 A, raises 16 A, and
        // sends 16 A once the interruption ends.
        if (GridInterruptionType == GridInterruptionType.Interrupt6A)
        {
            Task sendChargingCurrent = null;
            CurrentEventArgs sendChargingCurrentEventArgs = null;
            lock (_interruptionLock)
            {
                // Recorded even when forwarded, so a reconnect or the end of an interruption can
                // resend it.
                _targetChargingCurrentSetpoint = setpoint;

                if (!_interruptedGrid)
                {
                    sendChargingCurrent = _base.SetChargingCurrentSetpoint(setpoint);
                }
                else
                {
                    Logger.Info($"Currently interrupted, ChargingCurrentSetpoint will be set after interruption to {setpoint}");
                    sendChargingCurrentEventArgs = new CurrentEventArgs(setpoint);
                }
            }

            // The base task was started under the lock but is awaited here, because C# cannot
            // await inside a lock.
            if (sendChargingCurrent != null)
                await sendChargingCurrent;

            // The event is raised outside the lock, so handlers that call back into this object
            // cannot block on it.
            if (sendChargingCurrentEventArgs != null)
                OnChargingCurrentSetpointChanged(sendChargingCurrentEventArgs);
        }
        else
        {
            await _base.SetChargingCurrentSetpoint(setpoint);
        }
    }

    public virtual void StartConnecting()
    {
        _base.StartConnecting();
    }

    public virtual void StopConnecting()
    {
        _base.StopConnecting();
    }

    #endregion

    #region interrupting

    public async Task SwitchGridInterruptionState(InterruptionState state)
    {
        var tasks = new List<Task>();
        InterruptionStateEventArgs sendInterruptionStateEventArgs;

        if (GridInterruptionType == GridInterruptionType.Interrupt0A)
        {
            // In 0A mode grid is handled like the other sources, without force. When the base was
            // switched the result is null, so no grid event is raised here; it can only come from
            // BaseHasNewInterruptionState once the base reports its state.
            sendInterruptionStateEventArgs = await HandleInterruptionRequest(state, b => _interruptedGrid = b);
        }
        else
        {
            lock (_interruptionLock)
            {
                switch (state)
                {
                    case InterruptionState.Interrupted:
                        if (!_interruptedGrid)
                        {
                            // Order matters: the limits are saved before the base limits are
                            // overwritten with 6/6 A, or the saved copy would already read 6 A.
                            _interruptedGrid = true;
                            _lastCurrentLimits.ChangeTo(_base.LoadCurrentLimits);
                            _base.LoadCurrentLimits.ChangeTo(InterruptionCurrent, InterruptionCurrent);
                            // The device is lowered only when the known target exceeds 6 A. With a
                            // 16 A target, 6 A is sent; with a 6 A or null target, nothing is
                            // sent.
                            if (_targetChargingCurrentSetpoint != null &&
                                _targetChargingCurrentSetpoint > InterruptionCurrent)
                            {
                                Logger.Info("Switching ChargingCurrentSetpoint to 6A.");
                                tasks.Add(_base.SetChargingCurrentSetpoint(InterruptionCurrent));
                            }
                            else
                            {
                                Logger.Info("Don't set ChargingCurrentSetpoint because setpoint wasn't polled yet.");
                            }
                        }
                        else
                        {
                            // A repeated request does not save the limits again, so the
                            // pre-interruption limits are not replaced by 6/6 A.
                            Logger.Info("Already grid interrupted, ignoring request activate grid interruption.");
                        }

                        // The event is raised on every valid request, including repeated ones.
                        sendInterruptionStateEventArgs = new InterruptionStateEventArgs(InterruptionState.Interrupted);
                        break;
                    case InterruptionState.Continued:
                        if (_interruptedGrid)
                        {
                            _interruptedGrid = false;
                            // Puts back the limits saved when the interruption began.
                            _base.LoadCurrentLimits.ChangeTo(_lastCurrentLimits);

                            var logString = "Switching ChargingCurrentSetpoint back to value prior interruption";

                            // With the reset option the target itself is replaced. With saved
                            // limits of 8–32 A and a 16 A target, 8 A is sent and 8 A stays the
                            // target afterwards.
                            if (_interruptionResetsToMinLimit)
                            {
                                logString = "Switching ChargingCurrentSetpoint back to min limit value";
                                _targetChargingCurrentSetpoint = _lastCurrentLimits.Min;
                            }
                            if (_targetChargingCurrentSetpoint != null)
                            {
                                Logger.Info($"{logString} ({_targetChargingCurrentSetpoint}).");
                                tasks.Add(_base.SetChargingCurrentSetpoint(_targetChargingCurrentSetpoint));
                            }
                            else
                            {
                                Logger.Info("Don't set ChargingCurrentSetpoint because setpoint wasn't polled yet.");
                            }
                        }
                        else
                        {
                            Logger.Info("Not grid interrupted, ignoring request to deactivate grid interruption.");
                        }

                        sendInterruptionStateEventArgs = new InterruptionStateEventArgs(InterruptionState.Continued);
                        break;

                    default:
                        throw new ArgumentOutOfRangeException($"Unsupported InterruptionState '{state:g}'");
                }
            }

            // Awaited only after the lock is released, for the same reason as in
            // SetChargingCurrentSetpoint.
            if (tasks.Count > 0)
            {
                await Task.WhenAll(tasks);
            }
        }

        // Always non-null in the 6A branch. In 0A mode it is non-null only when the base was not
        // switched.
        if (sendInterruptionStateEventArgs != null)
            OnGridInterruptionStateChanged(sendInterruptionStateEventArgs);
    }

    /// <summary>
    /// Lists the active sources for log text. With KNX and LM set it gives "KNX;LM;". Grid appears
    /// only in 0A mode.
    /// </summary>
    private string InterruptedBy() => (DeviceShallBeInterrupted() ? "Grid;" : "")
                                      + (_interruptedKnx ? "KNX;" : "")
                                      + (_interruptedLm ? "LM;" : "")
                                      + (_interruptedEmergency ? "Emergency;" : "");

    /// <summary>
    /// Shared logic for KNX, load management, emergency and 0A-grid requests; setLocalState writes
    /// the caller's own flag. The base is switched only when the combined state actually changes,
    /// and then null is returned. Otherwise it returns event args for the caller to raise, because
    /// the base will not echo a change.
    /// </summary>
    private async Task<InterruptionStateEventArgs> HandleInterruptionRequest(InterruptionState newState,
        Action<bool> setLocalState, bool force = false)
    {
        Task switchStateTask = null;
        InterruptionStateEventArgs sendInterruptionStateEventArgs = null;

        lock (_interruptionLock)
        {
            switch (newState)
            {
                case InterruptionState.Interrupted:
                    // The combined state is checked before setLocalState, so it reflects the
                    // moment before this request.
                    if (!DeviceShallBeInterrupted() && !_interruptedKnx && !_interruptedLm && !_interruptedEmergency)
                    {
                        setLocalState(true);
                        Logger.Info($"Chargepoint is now interrupted by {InterruptedBy()}.");
                        switchStateTask = _base.SwitchInterruptionState(newState);
                    }
                    else
                    {
                        setLocalState(true);
                        Logger.Info($"Chargepoint was already interrupted and is now interrupted by {InterruptedBy()}.");
                        sendInterruptionStateEventArgs = new InterruptionStateEventArgs(InterruptionState.Interrupted);
                    }

                    break;
                case InterruptionState.Continued:
                    // Compares the combined state around clearing this source. With KNX and LM
                    // set, releasing LM gives true before and true after, so the base is untouched
                    // and a Continued event is returned. Releasing KNX next gives true before and
                    // false after, so the base is released. force sends Continued to the base even
                    // when nothing was active.
                    var before = DeviceShallBeInterrupted() || _interruptedKnx || _interruptedLm || _interruptedEmergency;
                    setLocalState(false);
                    var after = DeviceShallBeInterrupted() || _interruptedKnx || _interruptedLm || _interruptedEmergency;

                    if ((before && !after) || (!before && force))
                    {
                        Logger.Info("Chargepoint interruption is released.");
                        switchStateTask = _base.SwitchInterruptionState(newState);
                    }
                    else
                    {
                        Logger.Info($"Chargepoint is still interrupted by {InterruptedBy()}.");
                        sendInterruptionStateEventArgs = new InterruptionStateEventArgs(InterruptionState.Continued);
                    }

                    break;

                default:
                    throw new ArgumentOutOfRangeException($"Unsupported InterruptionState '{newState:g}'");
            }
        }

        // Awaited after the lock is released; the null return then tells the caller not to raise
        // an event.
        if (switchStateTask != null)
            await switchStateTask;

        return sendInterruptionStateEventArgs;
    }

    public async Task SwitchInterruptionState(InterruptionState state)
    {
        // Only the KNX path forces, so a KNX Continued always reaches the device even when no flag
        // was set.
        var sendInterruptionStateEventArgs = await HandleInterruptionRequest(state, v => _interruptedKnx = v, true);

        if (sendInterruptionStateEventArgs != null)
            OnInterruptionStateChanged(sendInterruptionStateEventArgs);
    }

    public async Task SwitchLoadManagementInterruptionState(InterruptionState state)
    {
        var sendInterruptionStateEventArgs = await  HandleInterruptionRequest(state, v => _interruptedLm = v);

        if (sendInterruptionStateEventArgs != null)
            OnLoadManagementInterruptionStateChanged(sendInterruptionStateEventArgs);
    }

    public async Task SwitchLoadManagementEmergencyInterruptionState(InterruptionState state)
    {
        var sendInterruptionStateEventArgs = await HandleInterruptionRequest(state, v => _interruptedEmergency = v);

        if (sendInterruptionStateEventArgs != null)
            OnLoadManagementEmergencyInterruptionStateChanged(sendInterruptionStateEventArgs);
    }

    #endregion


    
    public async Task SwitchOperationState(OperatingState state)
    {
        await _base.SwitchOperationState(state);
    }

    public virtual Task UnlockCarConnection()
    {
        return _base.UnlockCarConnection();
    }

    public Task SwitchNumberOfPhases(SelectablePhases phases)
    {
        return _base.SwitchNumberOfPhases(phases);
    }

    #region Event-Listener

    private bool DeviceShallBeInterrupted()
    {
        // In 6A mode the grid flag never switches the base interruption state; that mode only
        // clamps current.
        return GridInterruptionType == GridInterruptionType.Interrupt0A && _interruptedGrid;
    }

    /// <summary>
    /// When the base reports Connected, the combined interruption state is sent to the device
    /// again. In 6A mode the clamped setpoint or the stored target setpoint is sent as well. Both
    /// steps block the event's thread until the base tasks finish.
    /// </summary>
    private void BaseHasNewConnectedState(object caller, ConnectedEventArgs e)
    {
        if (e.Value == ConnectedEventArgs.ConnectedState.Connected)
        {
            Task switchTask;
            lock (_interruptionLock)
            {
                if (_interruptedKnx || DeviceShallBeInterrupted() || _interruptedLm || _interruptedEmergency)
                {
                    Logger.Info("Reconnected, Interruption is restored.");
                    switchTask = _base.SwitchInterruptionState(InterruptionState.Interrupted);
                }
                else
                {
                    Logger.Debug("Reconnected, Interruption is released.");
                    switchTask = _base.SwitchInterruptionState(InterruptionState.Continued);
                }
            }

            // Waited on outside the lock, so the lock is not held while blocking.
            switchTask.Wait();
        }

        if (GridInterruptionType == GridInterruptionType.Interrupt6A &&
            e.Value == ConnectedEventArgs.ConnectedState.Connected)
        {
            var tasks = new List<Task>();
            lock (_interruptionLock)
            {
                // While interrupted, 6 A is resent only when the target is above it. Otherwise the
                // stored target is restored.
                if (_interruptedGrid)
                {
                    if (_targetChargingCurrentSetpoint != null &&
                        _targetChargingCurrentSetpoint > InterruptionCurrent)
                    {
                        Logger.Debug("Chargepoint reconnected, reset to 6A.");
                        tasks.Add(_base.SetChargingCurrentSetpoint(InterruptionCurrent));
                    }
                }
                else
                {
                    if (_targetChargingCurrentSetpoint != null)
                    {
                        Logger.Debug(
                            $"Chargepoint reconnected, setting ChargingCurrentSetpoint to the pre-interrupted value {_targetChargingCurrentSetpoint}.");
                        tasks.Add(_base.SetChargingCurrentSetpoint(_targetChargingCurrentSetpoint));
                    }
                }
            }

            // Blocks synchronously, because the event handler returns void and cannot be awaited
            // by its raiser.
            Task.WhenAll(tasks).GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Reconciles the state the device reports with the flags. On a mismatch the base is commanded
    /// back to the expected state and nothing is raised. On a match every source's event is raised
    /// with its own flag, grid only in 0A mode.
    /// </summary>
    protected virtual void BaseHasNewInterruptionState(object caller, InterruptionStateEventArgs e)
    {
        var sendEvents = false;

        lock (_interruptionLock)
        {
            if (!DeviceShallBeInterrupted() && !_interruptedKnx && !_interruptedLm && !_interruptedEmergency)
            {
                if (e.Value == InterruptionState.Interrupted)
                {
                    Logger.Debug(
                        "Interruption shouldn't be active but got interrupted event, set new charger state to continued.");
                    // The returned task is not awaited, so the correction runs without blocking
                    // this handler.
                    _base.SwitchInterruptionState(InterruptionState.Continued);
                }
                else
                {
                    sendEvents = true;
                }
            }
            else
            {
                if (e.Value == InterruptionState.Continued)
                {
                    Logger.Debug(
                        "Interruption should be active but got continued event, set new charger state to interrupted.");
                    _base.SwitchInterruptionState(InterruptionState.Interrupted);
                }
                else
                {
                    sendEvents = true;
                }
            }
        }

        if (sendEvents)
        {
            // The flags are read after the lock is released, so a concurrent request can change
            // them between these raises.
            OnInterruptionStateChanged(new InterruptionStateEventArgs(_interruptedKnx
                ? InterruptionState.Interrupted
                : InterruptionState.Continued));
            OnLoadManagementInterruptionStateChanged(new InterruptionStateEventArgs(_interruptedLm
                ? InterruptionState.Interrupted
                : InterruptionState.Continued));
            OnLoadManagementEmergencyInterruptionStateChanged(new InterruptionStateEventArgs(
                _interruptedEmergency ? InterruptionState.Interrupted : InterruptionState.Continued));
            if (GridInterruptionType == GridInterruptionType.Interrupt0A)
            {
                OnGridInterruptionStateChanged(new InterruptionStateEventArgs(_interruptedGrid
                    ? InterruptionState.Interrupted
                    : InterruptionState.Continued));
            }
        }
    }

    /// <summary>
    /// Attached only in 6A mode, so the mode check always passes. During an interruption a value
    /// above 6 A becomes the new target, 6 A is pushed back and the higher value is forwarded. For
    /// example, the device reports 16 A, the target becomes 16 A and 6 A is sent; the device then
    /// reports 6 A, which is dropped.
    /// </summary>
    private void BaseHasNewChargingCurrentSetpoint(object caller, CurrentEventArgs e)
    {
        var sendEvent = true;

        lock (_interruptionLock)
        {
            if (GridInterruptionType == GridInterruptionType.Interrupt6A)
            {
                if (_interruptedGrid)
                {
                    if (e.Value > InterruptionCurrent)
                    {
                        Logger.Info($"ChargingCurrentSetpoint was changed on chargepoint. Reset to 6A. Will set setpoint after interruption to new value ({e.Value})");
                        _targetChargingCurrentSetpoint = e.Value;
                        // The task is not awaited, so the reset runs without blocking this
                        // handler.
                        _base.SetChargingCurrentSetpoint(InterruptionCurrent);
                    }
                    else
                    {
                        // transmitted current does not exceed the interruption current - do not resend event to avoid a loop
                        sendEvent = false;
                    }
                }
                else
                {
                    // Keeps the target in line with changes made on the device, so a reconnect or
                    // the end of an interruption restores the latest value.
                    _targetChargingCurrentSetpoint = e.Value;
                }
            }
        }

        if (sendEvent)
        {
            OnChargingCurrentSetpointChanged(e);
        }
    }

    private void OnInterruptionStateChanged(InterruptionStateEventArgs e)
    {
        KnxInterruptionEvent?.Invoke(this, e);
    }

    private void OnLoadManagementInterruptionStateChanged(InterruptionStateEventArgs e)
    {
        LoadmanagementInterruptionEvent?.Invoke(this, e);
    }

    private void OnLoadManagementEmergencyInterruptionStateChanged(InterruptionStateEventArgs e)
    {
        LoadmanagementEmergencyInterruptionEvent?.Invoke(this, e);
    }

    /// <summary>
    /// Virtual, so a subclass can change how grid events are raised. Both grid subscription
    /// accessors feed this event.
    /// </summary>
    protected virtual void OnGridInterruptionStateChanged(InterruptionStateEventArgs e)
    {
        GridInterruptionEvent?.Invoke(this, e);
    }

    private void OnChargingCurrentSetpointChanged(CurrentEventArgs e)
    {
        ChargingCurrentSetpointEvent?.Invoke(this, e);
    }

    #endregion
}
