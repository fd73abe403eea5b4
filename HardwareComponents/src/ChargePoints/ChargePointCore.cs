/*
 * Abstract base for charge points reached over Modbus: it holds the identity, current limits,
 * logger and error callbacks, while subclasses supply the device-specific connection checks,
 * polling and setpoint writes. The constructor creates a ModbusConnector, using the optional
 * timer, and registers this instance as its client. InitModbusConnection stores the communication
 * manager and then hands over to the subclass's CheckModbusConnection. StartConnecting sets up
 * polling first and then asks the connector to connect. The public Set/Unset error methods,
 * SetConnected and CallOnConnectedChanged are the hooks the connector is handed as its client.
 * Optional features throw NotSupportedException by default, so a subclass overrides only what its
 * device supports.
 */
using System;
using HardwareComponents.Events.ChargePoints;
using System.Threading.Tasks;
using ErrorHandler.Errors.ChargePointCore;
using ErrorHandler.Interfaces;
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponentsShared;
using HardwareComponentsShared.Events;
using HardwareComponentsShared.Interfaces;
using log4net;
using ModbusCommunicationManager;
using ModbusCommunicationManager.Interfaces;
using Timers;
using UnitValues;

namespace HardwareComponents.ChargePoints;

public abstract class ChargePointCore : IChargePointCore, IDisposable, IModbusConnectorClient
{
    /// <summary>
    /// Created in the constructor and released and nulled in Dispose(true).
    /// </summary>
    private ModbusConnector _modbusConnector;
    private bool _disposed;
    
    protected abstract void CheckModbusConnection();
    public abstract void ReInitIpConnections();
    public abstract void CheckComponentAvailability();
    protected abstract void SetupPolling();
    public abstract void StartPolling();
    public abstract void StopPolling();
    public abstract Task SetChargingCurrentSetpoint(CurrentValue setpoint);

    public string FullName { get; }

    protected IModbusCommunicationManager modbusCommManager;
    protected ISecureModbusMaster? modbusMaster;

    /// <summary>
    /// Starts as Continued; subclasses read and change it.
    /// </summary>
    protected InterruptionState Interruption { get; set; } = InterruptionState.Continued;

    protected ChargePointCore(ChargePointParameters p, ITimer connectingTimer = null)
    {
        ClientId = p.ClientId;
        LoadCurrentLimits = p.CurrentLimits;
        // GetType() returns the concrete subclass, so slot 2 gives a name such as "<subclass full
        // name>[2]", and the logger name then adds ": ".
        FullName = GetType().FullName + "[" + p.Slot.ToString() + "]";
        Logger = LogManager.GetLogger(FullName + ": ");
        ErrorHandlerDelegates = p.ErrorCallbacks;

        // The connector receives this instance as its client, so it can call the public callbacks
        // below while connecting.
        _modbusConnector = new ModbusConnector(connectingTimer);
        _modbusConnector.SetLogger(Logger);
        _modbusConnector.SetClient(this);
    }
    
    ~ChargePointCore()
    {
        Dispose(false);
    }

    public ModbusIndividualAddress ClientId { get; }
    public CurrentLimits LoadCurrentLimits { get; }

    protected ILog Logger { get; }
    protected IChargePointCoreErrorDelegate ErrorHandlerDelegates { get; }

    public void InitModbusConnection(IModbusCommunicationManager commManager)
    {
        // A null argument raises an exception before anything is stored, so CheckModbusConnection
        // always runs with modbusCommManager already set.
        modbusCommManager = commManager ?? throw new NullReferenceException("ModbusCommunicationManager instance is null");
        CheckModbusConnection();
    }
    
    /// <summary>
    /// Its signature matches DebugLogReadException, so that method can be passed where this
    /// delegate is expected.
    /// </summary>
    protected delegate void OnReadException(ushort register, Exception ex);

    public void StartConnecting()
    {
        Logger.Info("Configure polling of charge point ..");
        // Polling is configured before the connection attempt, so it is in place once the
        // connector reports success.
        SetupPolling();

        Logger.Info("Connecting to charge point ..");
        // On failure the method only logs and returns, and the connector's own timer handles any
        // later attempts.
        if (!_modbusConnector.StartConnecting())
        {
            Logger.Error("Connection to charge point not possible. Try reconnection every 30s.");
            return;
        }
        
        Logger.Info("Charge point connected.");

    }

    public void StopConnecting()
    {
        // Stops only the subclass's polling and leaves the connector as it is.
        StopPolling();
    }

    /// <summary>
    /// Can only be changed through SetConnected.
    /// </summary>
    protected bool Connected { get; private set; }

    /// <summary>
    /// Passes the error to the connector, which owns the reconnect handling.
    /// </summary>
    protected void ConnectionErrorOccurred()
    {
        _modbusConnector.ConnectionErrorOccurred();
    }
  
    protected void DebugLogReadException(ushort register, Exception ex)
    {
        Logger.Debug($"Can't read register {register}: {ex}");
    }

    public void Dispose()
    {
        // Repeated calls return early, so the connector is released only once.
        if (_disposed)
            return;

        Logger.Debug("Called ChargePoint Dispose.");

        Dispose(true);
        
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// With disposing false (finalizer path) only the flag is set, because managed objects must not
    /// be touched from a finalizer.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            _modbusConnector.Dispose();
            _modbusConnector = null;
        }
        
        _disposed = true;
    }

    public virtual Task SwitchOperationState(OperatingState state)
    {
        throw new NotSupportedException();
    }

    public virtual Task SwitchInterruptionState(InterruptionState state)
    {
        throw new NotSupportedException();
    }

    public virtual Task UnlockCarConnection()
    {
        throw new NotSupportedException();
    }

    public virtual Task SwitchNumberOfPhases(SelectablePhases phases)
    {
        throw new NotSupportedException();
    }

    public virtual event EventHandler<FaultStateEventArgs> FaultStateChanged
    {
        add { throw new NotSupportedException(); }
        remove { throw new NotSupportedException(); }
    }

    public virtual event EventHandler<StatusEventArgs> StatusChanged
    {
        add { throw new NotSupportedException(); }
        remove { throw new NotSupportedException(); }
    }

    public virtual event EventHandler<CarConnectionEventArgs> CarConnectionChanged
    {
        add { throw new NotSupportedException(); }
        remove { throw new NotSupportedException(); }
    }

    public virtual event EventHandler<OperatingStateEventArgs> ChargingStateChanged
    {
        add { throw new NotSupportedException(); }
        remove { throw new NotSupportedException(); }
    }

    public virtual event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged
    {
        add { throw new NotSupportedException(); }
        remove { throw new NotSupportedException(); }
    }

    public virtual event EventHandler<CurrentEventArgs> ChargingCurrentSetpointChanged
    {
        add { throw new NotSupportedException(); }
        remove { throw new NotSupportedException(); }
    }

    public virtual event EventHandler<TimeSpanEventArgs> TimeStampStartChargingChanged
    {
        add { throw new NotSupportedException(); }
        remove { throw new NotSupportedException(); }
    }

    public virtual event EventHandler<TimeSpanEventArgs> TimeStampEndChargingChanged
    {
        add { throw new NotSupportedException(); }
        remove { throw new NotSupportedException(); }
    }

    public virtual event EventHandler<TimeSpanEventArgs> LastChargingDurationChanged
    {
        add { throw new NotSupportedException(); }
        remove { throw new NotSupportedException(); }
    }

    public virtual event EventHandler<CarIDEventArgs> CarIDChanged
    {
        add { throw new NotSupportedException(); }
        remove { throw new NotSupportedException(); }
    }

    public virtual event EventHandler<SerialNumberEventArgs> SerialNumberChanged
    {
        add { throw new NotSupportedException(); }
        remove { throw new NotSupportedException(); }
    }

    public virtual event EventHandler<FirmwareVersionEventArgs> FirmwareVersionChanged
    {
        add { throw new NotSupportedException(); }
        remove { throw new NotSupportedException(); }
    }

    public virtual event EventHandler<TemperatureEventArgs> InternalTemperatureChanged
    {
        add { throw new NotSupportedException(); }
        remove { throw new NotSupportedException(); }
    }

    public virtual event EventHandler<TemperatureWarningEventArgs> TemperatureWarningChanged
    {
        add { throw new NotSupportedException(); }
        remove { throw new NotSupportedException(); }
    }

    public virtual event EventHandler<RFIDEventArgs> RFIDTagChanged
    {
        add { throw new NotSupportedException(); }
        remove { throw new NotSupportedException(); }
    }
    
    /// <summary>
    /// The only event here with a real backing field; it is raised through CallOnConnectedChanged,
    /// and if nobody has subscribed, nothing happens.
    /// </summary>
    public virtual event EventHandler<ConnectedEventArgs> ConnectedChanged;
    
    public void SetNotReachableError()
    {
        // The error raised when the charge point cannot be reached; UnsetNotReachableError clears
        // it.
        ErrorHandlerDelegates.SetError(FunctionUnspecificErrors.NotReachable);
    }

    public void UnsetNotReachableError()
    {
        ErrorHandlerDelegates.UnsetError(FunctionUnspecificErrors.NotReachable);
    }

    public void SetWrongComponentError()
    {
        // The error raised when the device found does not match the expected component.
        ErrorHandlerDelegates.SetError(FunctionUnspecificErrors.WrongComponentFound);

    }

    public void UnsetWrongComponentError()
    {
        ErrorHandlerDelegates.UnsetError(FunctionUnspecificErrors.WrongComponentFound);
    }

    public void SetConnected(bool isConnected)
    {
        Connected = isConnected;
    }

    private void OnConnectedChanged(ConnectedEventArgs.ConnectedState state)
    {
        ConnectedChanged?.Invoke(this, new ConnectedEventArgs(state));
    }

    public void CallOnConnectedChanged(ConnectedEventArgs.ConnectedState connectionState)
    {
        OnConnectedChanged(connectionState);
    }

    public virtual event EventHandler<NumberOfSelectablePhasesEventArgs> NumberOfPhasesChanged
    {
        add { throw new NotSupportedException(); }
        remove { throw new NotSupportedException(); }
    }

    public virtual event EventHandler<ContactorEventArgs> SwitchContactorSignal
    {
        add { throw new NotSupportedException(); }
        remove { throw new NotSupportedException(); }
    }
}
