/*
 * Manages one Modbus TCP endpoint that serves up to two sockets (client ids 1 and 2) plus a shared
 * general component. It hands out one charge point per socket and sends every register read and
 * write through a single Modbus master. Callers first create instances, then call StartConnecting.
 * That call blocks further creation, prepares the general part and each socket with the scheduler,
 * and starts the connector, which is given this instance as its client. Register access only goes
 * ahead while Connected or during an availability check. Results become per-socket errors through
 * the error delegates, and errors on the general address are copied to every socket. Shared parts
 * are disposed only after SignalDispose removes the last socket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ErrorHandler;
using ErrorHandler.Errors;
using ErrorHandler.Errors.ChargePointCore;
using ErrorHandler.Interfaces;
using HardwareComponents.ChargePoints.Implementations.ChargePointAlfen;
using HardwareComponents.Exceptions;
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponents.Interfaces.ElectricMeters;
using HardwareComponentsShared;
using HardwareComponentsShared.DataTypes;
using HardwareComponentsShared.Events;
using HardwareComponentsShared.Exceptions;
using HardwareComponentsShared.Interfaces;
using log4net;
using log4net.Core;
using ModbusCommunicationManager;
using ModbusCommunicationManager.Interfaces;
using ModbusCommunicationManager.Settings;
using Schedulers;
using Timers;
using UnitValues;

namespace HardwareComponents.ChargePoints.Implementations
{
  /// <summary>
  /// Multi charge point [Alfen]
  /// </summary>
  public sealed class MultiChargePointAlfen : IMultiChargePoint, IMultiChargePointAlfenConnector, IModbusConnectorClient, IMultiChargePointRegisterProvider
  {
    /// <summary>
    /// Replaced on each instance creation so the name carries the slots created so far; the
    /// connector and general part receive each new logger.
    /// </summary>
    private ILog _logger;
    private IModbusCommunicationManager _modbusCommManager;
    /// <summary>
    /// Created by ReInitIpConnections and null until then; read and write calls on it fail inside
    /// their try blocks when it is null.
    /// </summary>
    private ISecureModbusMaster _modbusMaster;
    private readonly ModbusConnector _modbusConnector;
    private readonly IChargePointAlfenGeneral _general;
    private readonly IPEndPoint _ipEndPoint;
    private IScheduler _scheduler;
    /// <summary>
    /// True only for the endpoint-only constructor; then StartConnecting creates the scheduler and
    /// SignalDispose disposes it.
    /// </summary>
    private readonly bool _schedulerOwner;
    /// <summary>
    /// While true, register reads and writes skip the Connected check, so
    /// CheckComponentAvailability can reach the device before a connection is established.
    /// </summary>
    private bool _runAvailabilityCheck;

    public MultiChargePointAlfen(IPEndPoint endPoint)
      : this(endPoint,
        new ModbusConnector(),
        (multiChargePointRegisterProvider, logger) => new General(multiChargePointRegisterProvider, logger))
    {
      // Leaves _scheduler null; the owned scheduler is built later in StartConnecting from the
      // created slots.
      _schedulerOwner = true;
    }

    public MultiChargePointAlfen(IPEndPoint endPoint, IScheduler scheduler)
      : this(endPoint,
        new ModbusConnector(),
        (multiChargePointRegisterProvider, logger) => new General(multiChargePointRegisterProvider, logger))
    {
      _scheduler = scheduler;
    }

    public MultiChargePointAlfen(IPEndPoint endPoint, IScheduler scheduler, ITimer connectingTimer)
      : this(endPoint,
        new ModbusConnector(connectingTimer),
        (multiChargePointRegisterProvider, logger) => new General(multiChargePointRegisterProvider, logger))
    {
      _scheduler = scheduler;
    }

    /// <summary>
    /// The supplied factory ignores the register provider and logger, so the general part it
    /// returns never gets this instance's provisional logger through creation.
    /// </summary>
    public MultiChargePointAlfen(IPEndPoint endPoint, IScheduler scheduler, ITimer connectingTimer,
      Func<IChargePointAlfenGeneral> createGeneral)
      : this(endPoint,
        new ModbusConnector(connectingTimer),
        (_, __) => createGeneral.Invoke())
    {
      _scheduler = scheduler;
    }

    /// <summary>
    /// Static across all instances and used only to make provisional logger names distinct before
    /// any slot is known.
    /// </summary>
    private static uint _instanceCounter;
    private static readonly object InstanceCounterAccess = new object();
    private string _prefixLogSlot = "<unknown>";
    /// <summary>
    /// Cleared by the first StartConnecting; after that DoCreateInstance throws and later
    /// StartConnecting calls return at once.
    /// </summary>
    private bool _allowNewInstances = true;

    /// <summary>
    /// Kept sorted so the log prefix lists slots in order. It also serves as the check in
    /// StartConnecting that at least one instance exists.
    /// </summary>
    private readonly SortedSet<SlotNumber>
      _createdSlots =
        new SortedSet<SlotNumber>(); // store created instances slots (for creating prefixLogSlot + checks)

    /// <summary>
    /// Keyed by client id. Membership here decides whether a read, write or error for an address is
    /// accepted.
    /// </summary>
    private readonly Dictionary<uint, IChargePointAlfenSocket> _socketsByClientIds = new Dictionary<uint, IChargePointAlfenSocket>();
    /// <summary>
    /// Holds the error callbacks per client id and drives all error reporting; an entry is added
    /// and removed together with its socket.
    /// </summary>
    private readonly Dictionary<uint, IChargePointCoreErrorDelegate> _setErrorsByClientIds = new Dictionary<uint, IChargePointCoreErrorDelegate>();

    private MultiChargePointAlfen(IPEndPoint endPoint, ModbusConnector modbusConnector, Func<IMultiChargePointRegisterProvider, ILog, IChargePointAlfenGeneral> createGeneral)
    {
      // The lock only guards the post-increment of the shared counter, so two instances built at
      // once get different numbers.
      lock (InstanceCounterAccess)
        _logger = LogManager.GetLogger(GetType().FullName + $"[{_prefixLogSlot}:{_instanceCounter++}]: "); // provisional until first instance creation as we don't know yet the slot(s)

      _ipEndPoint = endPoint;
      _modbusConnector = modbusConnector;
      _modbusConnector.SetLogger(_logger);
      _modbusConnector.SetClient(this);
      // Runs last so the general part receives a connector that already has its logger and client
      // set.
      _general = createGeneral(this, _logger);
    }
    
    private IChargePoint DoCreateInstance(ChargePointParameters p, IElectricMeter electricMeter, PhaseRotation phaseRotation,
      IChargingCompletedMonitoring chargingCompletedMonitoring, Func<IMultiChargePointRegisterProvider, ILog, byte, IChargePointAlfenSocket> createSocket)
    {
      // Sockets must all exist before connecting, because StartConnecting prepares only the
      // sockets present at that moment.
      if (!_allowNewInstances)
        throw new InvalidOperationException($"Creation of instances not allowed anymore. Cannot create instance in slot {p.Slot} (client id {p.ClientId})");

      // Runs before any state changes, so a duplicate or out-of-range id leaves the dictionaries,
      // slots and loggers untouched.
      CheckClientId(p.ClientId);

      // Joins the slots already created with "-" and appends the new slot before it is added; with
      // slot 1 created and slot 2 now added, the prefix becomes "1-2". If no slot exists yet, it
      // is just "2".
      _prefixLogSlot = $"{string.Join("-", _createdSlots)}{(_createdSlots?.Count > 0 ? "-" : "")}{p.Slot}"; // this will be used to create the logger
      _logger = LogManager.GetLogger(GetType().FullName + "[" + _prefixLogSlot + "]: ");
      _modbusConnector.SetLogger(_logger);
      _general.SetLogger(_logger);
      // Each socket keeps a logger tagged with its own slot only, so later renames of the shared
      // logger don't touch existing sockets.
      var socketLog = LogManager.GetLogger(GetType().FullName + $"[{p.Slot}]: "); // prefix with the slot only
      // Socket and error callback are stored under the same client id, which later routes errors
      // to that socket.
      _socketsByClientIds.Add(p.ClientId, createSocket(this, socketLog, p.ClientId.Value));
      _setErrorsByClientIds.Add(p.ClientId, p.ErrorCallbacks);

      _createdSlots.Add(p.Slot);

      // The adapter is given this instance, the shared general part and this client's socket, so
      // every charge point shares one Modbus connection.
      return new ChargePoint(new ChargePointAdapter(p, this, _general, _socketsByClientIds[p.ClientId]),
        electricMeter, phaseRotation, chargingCompletedMonitoring);
    }

    /// <inheritdoc />
    public IChargePoint CreateInstance(ChargePointParameters p, PhaseRotation phaseRotation,
      IChargingCompletedMonitoring chargingCompletedMonitoring,
      Func<SocketSpecific> createSocket)
    {
      // This overload uses no electric meter; the supplied factory ignores the provider, logger
      // and id.
      return DoCreateInstance(p, null, phaseRotation, chargingCompletedMonitoring,
        (_, __, ___) => createSocket());
    }

    /// <inheritdoc />
    public IChargePoint CreateInstance(ChargePointParameters p, PhaseRotation phaseRotation, IElectricMeter electricMeter = null, IChargingCompletedMonitoring chargingCompletedMonitoring = null)
    {
      // The default socket gets a zero-current manager built from the slot and current limits of
      // the parameters.
      return DoCreateInstance(p, electricMeter, phaseRotation, chargingCompletedMonitoring,
        (multiChargePointRegisterProvider, logger, id) => new SocketSpecific(multiChargePointRegisterProvider, logger, id, new ChargingCurrentSetpointZeroCurrentManager(p.Slot, p.CurrentLimits, true)));
    }

    /// <inheritdoc />
    public IChargePoint CreateInstance(ChargePointParameters p, PhaseRotation phaseRotation,
      Func<IChargePointAlfenSocket> createSocket)
    {
      // Neither electric meter nor completion monitoring is set for this overload.
      return DoCreateInstance(p, null, phaseRotation, null, (_, __, ___) => createSocket());
    }
    
    public IPEndPoint ModbusIPEndPoint => _ipEndPoint;

    /// <summary>
    /// This method is intended to be called by members relating to the socket's client
    /// </summary>
    private void SetClientChargerError(byte clientModbusAddress, ErrorToOperationRelationship relation, FunctionSpecificErrors chargePointError, ushort register)
    {
      // An error on the general part's address affects the whole device, so it goes to every
      // socket's error callback instead of one.
      if (_general.ClientId.Value == clientModbusAddress)
      {
        foreach (var socketEntry in _setErrorsByClientIds)
          socketEntry.Value.SetError(relation, chargePointError, register);
      }
      else if (_setErrorsByClientIds.ContainsKey(clientModbusAddress))
      {
        _setErrorsByClientIds[clientModbusAddress].SetError(relation, chargePointError, register);
      }
      else
      {
        _logger.Error($"Called with unknown client address {clientModbusAddress}.");
      }
    }

    /// <summary>
    /// Same routing as the overload above, for errors that are not tied to a register or an
    /// operation.
    /// </summary>
    private void SetClientChargerError(byte clientModbusAddress, FunctionUnspecificErrors chargePointError)
    {
      if (_general.ClientId.Value == clientModbusAddress)
      {
        foreach (var socketEntry in _setErrorsByClientIds)
          socketEntry.Value.SetError(chargePointError);
      }
      else if (_setErrorsByClientIds.ContainsKey(clientModbusAddress))
      {
        _setErrorsByClientIds[clientModbusAddress].SetError(chargePointError);
      }
      else
      { 
        _logger.Error($"Called with unknown client address {clientModbusAddress}.");
      }
    }

    /// <summary>
    /// Mirrors SetClientChargerError: clearing on the general address clears the error for every
    /// socket.
    /// </summary>
    private void UnsetClientChargerError(byte clientModbusAddress, FunctionUnspecificErrors chargePointError)
    {
      if (_general.ClientId.Value == clientModbusAddress)
      {
        foreach (var socketEntry in _setErrorsByClientIds)
          socketEntry.Value.UnsetError(chargePointError);
      }
      else if (_setErrorsByClientIds.ContainsKey(clientModbusAddress))
      {
        _setErrorsByClientIds[clientModbusAddress].UnsetError(chargePointError);
      }
      else
      {
        _logger.Error($"Called with unknown client address {clientModbusAddress}.");
      }
    }

    /// <summary>
    /// Fired, when <see cref="Connected"/> changed
    /// </summary>
    public event EventHandler<ConnectedEventArgs> ConnectedChanged;

    /// <summary>
    /// Init the communication to the device and provide the required IModbusCommunicationManager to access the IP devices.
    /// So multiple hardware components use the same IModbusCommunicationManager instance and you can decide to
    /// use different communication handlers or the same ones
    /// </summary>
    /// <remarks>
    /// In case of an already initialized modbus communication, the current communication is not closed/reinitialized,
    /// but the given ModbusCommunicationManager is disposed!
    /// </remarks>
    /// <param name="commManager">ModbusCommunicationManager instance to be used for this device only (or the first one in case of an already initialized device)</param>
    public void InitModbusConnection(IModbusCommunicationManager commManager)
    {
      // The first manager wins; later calls leave the existing one in place and don't use their
      // argument.
      if (_modbusCommManager != null)
      {
        _logger.Debug("Already initialized. We keep using the previous instance");
        return;
      }

      // A null manager throws here and leaves the field unset, so a later call can still succeed.
      _modbusCommManager = commManager ?? throw new NullReferenceException("ModbusCommunicationManager instance is null");
    }
    
    /// <summary>
    /// (Re-)Start connecting to the device.
    /// </summary>
    public void StartConnecting()
    {
      // Any second call after a successful first one ends here, whichever charge point adapter
      // makes it.
      if (!_allowNewInstances)
      {
        _logger.Debug("Already called on previous charge point adapter instance. Nothing to do.");
        return;
      }

      // Checked before the flag is cleared, so a failed call leaves creation still allowed.
      if (_createdSlots.Count == 0)
        throw new InvalidOperationException("No charge point instance created yet");

      _allowNewInstances = false;

      if (_schedulerOwner)
      {
        // The owned scheduler is set up with the slot numbers of all created instances, in sorted
        // order.
        _scheduler = new Scheduler(_createdSlots.Select(s => s.Slot).ToArray());
      }

      // The general part and sockets are prepared with the scheduler before the connector starts,
      // so they are set up before connection begins.
      _general.PrepareBeforeConnection(_scheduler);
      foreach (var socketEntry in _socketsByClientIds)
        socketEntry.Value.PrepareBeforeConnection(_scheduler);

      _logger.Info("Connecting to charge point ..");
      // A false result is only logged; the method does not throw on a failed first connection.
      if (_modbusConnector.StartConnecting())
        _logger.Info("Charge point connected.");
      else
        _logger.Error("Connection to charge point not possible. Try reconnection every 30s.");
    }

    public void StopConnecting()
    {
      // Only stops the scheduler; the Modbus master and connector stay as they are.
      StopPolling();
    }

    /// <summary>
    /// Signal a client/socket instance to be disposed
    /// </summary>
    public void SignalDispose(ModbusIndividualAddress clientId)
    {
      // The lookup and removals use the client id as the dictionary key, and an unknown id is only
      // logged.
      if (!_socketsByClientIds.ContainsKey(clientId))
      {
        _logger.Error($"Cannot dispose components relating to client id {clientId}. Not found.");
        return;
      }

      _logger.Info($"Disposing socket instance (client id {clientId})");

      // The socket is disposed before removal, and its error callback is removed as well, so
      // errors for that address then hit the unknown-address path.
      _socketsByClientIds[clientId].Dispose();
      _socketsByClientIds.Remove(clientId);
      _setErrorsByClientIds.Remove(clientId);

      // additionally check if all clients have been deleted
      if (_socketsByClientIds.Count > 0)
        return;

      _logger.Info("No socket instances left, continue disposing shared components");

      // Shared parts go only once no socket is left: general part, the owned scheduler, the Modbus
      // master, then the connector.
      _general.Dispose();
      if (_schedulerOwner)
        _scheduler?.Dispose();
      _modbusMaster?.Dispose();
      _modbusMaster = null;
      _modbusConnector.Dispose();
    }

    /// <summary>
    /// Changed only through SetConnected; ReadHoldingRegisters and WriteMultipleRegisters check it
    /// before touching the bus.
    /// </summary>
    public bool Connected
    {
      get;
      private set;
    }

    public void CheckComponentAvailability()
    {
      try
      {
        // The finally block resets the flag even if a check throws, so the Connected check is
        // never left switched off.
        _runAvailabilityCheck = true;
        _general.CheckChargePointAvailability();
        foreach (var socketEntry in _socketsByClientIds)
          socketEntry.Value.CheckChargePointAvailability();
      }
      finally
      {
        _runAvailabilityCheck = false;
      }
    }

    /// <summary>
    /// Public wrapper that lets the connector raise ConnectedChanged with a given state.
    /// </summary>
    public void CallOnConnectedChanged(ConnectedEventArgs.ConnectedState connectionState)
    {
      OnConnectedChanged(connectionState);
    }

    public void SetNotReachableError()
    {
      // Connection-level errors apply to the whole device, so every registered socket gets them.
      foreach (var socketEntry in _setErrorsByClientIds)
        socketEntry.Value.SetError(FunctionUnspecificErrors.NotReachable);
    }

    public void UnsetNotReachableError()
    {
      foreach (var socketEntry in _setErrorsByClientIds)
        socketEntry.Value.UnsetError(FunctionUnspecificErrors.NotReachable);
    }

    public void SetWrongComponentError()
    {
      foreach (var socketEntry in _setErrorsByClientIds)
        socketEntry.Value.SetError(FunctionUnspecificErrors.WrongComponentFound);
    }

    public void UnsetWrongComponentError()
    {
      foreach (var socketEntry in _setErrorsByClientIds)
        socketEntry.Value.UnsetError(FunctionUnspecificErrors.WrongComponentFound);
    }

    public void SetConnected(bool isConnected)
    {
      Connected = isConnected;
    }

    /// <summary>
    /// Accepts the general part's address or any socket's address; the general address fans out to
    /// all sockets in SetClientChargerError.
    /// </summary>
    public void HandleClientChargerError(byte clientAddress, ErrorToOperationRelationship relation, FunctionSpecificErrors chargePointError, ushort register, bool logError = true)
    {
      if (_general.ClientId.Value == clientAddress || _socketsByClientIds.ContainsKey(clientAddress))
      {
        // NoError is still passed on below, which clears the error; only the log entry is skipped.
        if (logError && chargePointError != FunctionSpecificErrors.NoError) // NoError is not logged
          _logger.Error($"Operation ({relation}) failed on register [{clientAddress}] {register}");
        SetClientChargerError(clientAddress, relation, chargePointError, register);
      }
      else if (logError)
      {
        // With logError false an unknown address is ignored silently.
        _logger.Error($"Called with unknown client address {clientAddress}.");
      }
    }

    /// <inheritdoc />
    public void HandleClientChargerSpecificError(byte clientAddress, ComponentSpecificErrorState chargePointInternalError)
    {
      // An active device-specific error is reported to the sockets as ComponentSpecificError. Any other
      // state clears it.
      if (chargePointInternalError == ComponentSpecificErrorState.Active)
        SetClientChargerError(clientAddress, FunctionUnspecificErrors.ComponentSpecificError);
      else
        UnsetClientChargerError(clientAddress, FunctionUnspecificErrors.ComponentSpecificError);
    }

    /// <inheritdoc />
    public void HandleClientReadException(byte clientAddress, ushort register, Exception ex)
    {
      // Here && binds tighter than ||, so the message test applies only to IOException. A timeout
      // counts as a connection problem, but an IOException whose message contains "Unexpected byte
      // count" becomes a per-register read error.
      if (ex is InvalidOperationException || ex is TimeoutException || ex is System.IO.IOException && !ex.Message.Contains("Unexpected byte count"))
      {
        // Connection exception occurred!

        _logger.Error($"Connection problem during read register [{clientAddress}] {register}: {ex.Message}");

        // in this case stop communication to reinitialize
        _modbusConnector.ConnectionErrorOccurred();
      }
      else
      {
        // Non-connection failures leave the link alone and mark only the affected socket, or all
        // sockets for the general address.
        _logger.Error($"Can't read register [{clientAddress}] {register}: {ex.Message}");
        SetClientChargerError(clientAddress, ErrorToOperationRelationship.Read, FunctionSpecificErrors.Communication, register);
      }
    }

    /// <inheritdoc />
    public void DebugLogClientReadException(byte clientAddress, ushort register, Exception ex)
    {
      // Logs the full exception at debug level and sets no error, for callers that use it as their
      // read-failure callback.
      _logger.Debug($"Can't read register [{clientAddress}] {register}: {ex}");
    }

    /// <summary>
    /// Read from modbus holding registers
    /// </summary>
    /// <remarks>
    /// If an error occurs, the <paramref name="onClientReadExceptionCallback"/> method is called and <c>null</c> returned
    /// </remarks>
    /// <param name="clientAddress">Modbus slave id</param>
    /// <param name="register">Start holding register to be read from</param>
    /// <param name="len">Amount of register to be read from</param>
    /// <param name="onClientReadExceptionCallback">Called with the exception of a failed read</param>
    public ushort[] ReadHoldingRegisters(byte clientAddress, ushort register, ushort len, Action<byte, ushort, Exception> onClientReadExceptionCallback)
    {
      // A null return here does not call the failure callback and sets no error.
      if (!Connected && !_runAvailabilityCheck)
      {
        _logger.Error($"Ignoring read to register [{clientAddress}] {register}, because we are not connected.");
        return null;
      }

      try
      {
        if (_general.ClientId.Value == clientAddress || _socketsByClientIds.ContainsKey(clientAddress))
        {
          // Exceptions from the master, including one when no master exists yet, are passed to the
          // callback below.
          var data = _modbusMaster.ReadHoldingRegisters(clientAddress, register, len);
          // A short, long or missing reply is thrown as an error here. With len 2 and a reply of 1
          // register, the exception reaches the callback like any read failure.
          if (data == null || data.Length != len)
            throw new InvalidResponseLengthException(len, (uint?) data?.Length);

          // received response as expected
          SetClientChargerError(clientAddress, ErrorToOperationRelationship.Read, FunctionSpecificErrors.NoError, register);

          // Reached only after the NoError report above, which clears an earlier read error on
          // that register.
          return data;
        }
        else
        {
          // Unknown addresses return null without calling the callback.
          _logger.Error($"Called with unknown client address {clientAddress}.");
        }

        return null;
      }
      catch (Exception ex)
      {
        // The callback decides how the failure is classified; HandleClientReadException and
        // DebugLogClientReadException are the two such handlers.
        onClientReadExceptionCallback(clientAddress, register, ex);
        return null;
      }
    }

    /// <summary>
    /// Write to modbus holding register
    /// </summary>
    /// <remarks>
    /// If an error occurs, the method will return <c>false</c>
    /// </remarks>
    /// <param name="clientAddress">Modbus slave id</param>
    /// <param name="register">Start holding register to be written to</param>
    /// <param name="value">Values to be written</param>
    public bool WriteMultipleRegisters(byte clientAddress, ushort register, ushort[] value)
    {
      // As with reads, writes pass this check only when connected or during an availability check.
      if (!Connected && !_runAvailabilityCheck)
      {
        _logger.Error($"Ignoring write to register [{clientAddress}] {register}, because we are not connected.");
        return false;
      }

      if (_general.ClientId.Value == clientAddress || _socketsByClientIds.ContainsKey(clientAddress))
      {
        try
        {
          _modbusMaster.WriteMultipleRegisters(clientAddress, register, value);
        }
        catch (Exception ex)
        {
          // Unlike the read path, every IOException is treated as a connection problem here, with
          // no check of its message.
          if (ex is InvalidOperationException || ex is TimeoutException || ex is System.IO.IOException)
          {
            // Connection exception occurred!

            _logger.Error($"Connection problem during write register [{clientAddress}] {register}");

            // in this case stop communication to reinitialize
            _modbusConnector.ConnectionErrorOccurred();
          }
          else
          {
            _logger.Error($"Can't write register [{clientAddress}] {register}: {ex}");
            // A failed write is reported with Communication and the Write relationship, because the
            // same error code is used for both directions.
            SetClientChargerError(clientAddress, ErrorToOperationRelationship.Write, FunctionSpecificErrors.Communication, register);
          }
          
          // Every failed write returns false, whatever branch handled it.
          return false;
        }

        // A successful write clears the write error for this register; on the general address it
        // clears it for all sockets.
        SetClientChargerError(clientAddress, ErrorToOperationRelationship.Write, FunctionSpecificErrors.NoError, register);
        return true;
      }
      else
      {
        _logger.Error($"Called with unknown client address {clientAddress}.");
        return false;
      }
    }

    private void CheckClientId(ModbusIndividualAddress clientId)
    {
      // The duplicate check comes first, so a reused id reports "already used" and not a range
      // error.
      if (_socketsByClientIds.ContainsKey(clientId))
        throw new InvalidOperationException($"Client id already used: {clientId}");

      // Only ids 1 and 2 are valid, so at most two sockets exist; 0 or 3 throws
      // ArgumentOutOfRangeException.
      if (clientId < 1 || clientId > 2)
        throw new ArgumentOutOfRangeException(nameof(clientId), clientId, "client ID must either be 1 or 2");
    }

    /// <summary>
    /// Reinit connection with IP instance
    /// </summary>
    /// <exception cref="ComponentNotReachableException"></exception>
    public void ReInitIpConnections()
    {
      // The old master is disposed and cleared before the new attempt, so a failed attempt leaves
      // _modbusMaster null.
      if (_modbusMaster != null)
      {
        _modbusMaster.Dispose();
        _modbusMaster = null;
      }

      try
      {
        // Needs InitModbusConnection first. Without a manager, calling on null throws inside this
        // try block and is rethrown as ComponentNotReachableException.
        _modbusMaster =
          _modbusCommManager.CreateModbusIP(new ModbusIpSettings(new IPEndPoint(_ipEndPoint.Address, _ipEndPoint.Port), false));
      }
      catch (Exception ex)
      {
        throw new ComponentNotReachableException("Connecting to charge point failed", ex);
      }

      // A manager that returns null without throwing is reported the same way as a failed connect.
      if (_modbusMaster == null)
        throw new ComponentNotReachableException("ModbusMaster instance is null");
    }

    /// <summary>
    /// Start modbus read polling
    /// </summary>
    public void StartPolling()
    {
      _logger.Debug("Start polling");

      // The scheduler is null for the owning constructor until StartConnecting runs, or when null
      // was passed in.
      if (_scheduler == null)
      {
        _logger.Warn("No scheduler available. Polling cannot be started.");
        return;
      }

      _scheduler.Start();
    }

    /// <summary>
    /// Stop modbus read polling 
    /// </summary>
    public void StopPolling()
    {
      _logger.Debug("Stop polling");
      // Null-safe, so stopping before any scheduler exists does nothing.
      _scheduler?.Stop();
    }

    /// <summary>
    /// Call <see cref="ConnectedChanged"/>
    /// </summary>
    private void OnConnectedChanged(ConnectedEventArgs.ConnectedState state)
    {
      // Raised only through CallOnConnectedChanged; SetConnected updates Connected without raising
      // this event.
      ConnectedChanged?.Invoke(this, new ConnectedEventArgs(state));
    }
  }
}
