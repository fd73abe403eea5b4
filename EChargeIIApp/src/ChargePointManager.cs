/*
 * Builds and owns one charge point per configured slot and maps communication object numbers back
 * to the charge point and object they address. CreateChargePoints disposes any earlier set, then
 * for each slot runs the nested sanitizer, which turns away disabled or clashing Modbus IDs and IP
 * configurations. For each slot that passes, it may build an external electric meter from register
 * and decoder settings, creates the type-specific charge point, wraps it in a grid-interruption
 * decorator and opens its Modbus connection. Errors in one slot are collected so the other slots
 * are still built, and they are thrown together at the end. ChargePointEntryCollection is the
 * shared state: it is keyed by zero-based slot index, locked by both creation and lookup, and each
 * entry carries the absolute object numbers found active in its block of 50.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using EChargeIIApp.ETSConfiguration;
using EChargeIIApp.ETSConfiguration.Extensions;
using EChargeIIApp.Exceptions;
using ErrorHandler.Interfaces;
using HardwareComponents;
using HardwareComponents.ChargePoints;
using HardwareComponents.ChargePoints.Implementations;
using HardwareComponents.Decoders;
using HardwareComponents.ElectricMeters;
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponents.Interfaces.ElectricMeters;
using HardwareComponentsShared.Interfaces.Decoders;
using HardwareComponentsShared.DataTypes;
using log4net;
using ModbusCommunicationManager;
using ModbusCommunicationManager.Settings;
using UnitValues;

namespace EChargeIIApp
{
  /// <summary>
  /// Dispose releases the charge points held in ChargePointEntryCollection and the communication
  /// manager passed to the constructor.
  /// </summary>
  public sealed class ChargePointManager : IChargePointManager
  {
    /// <summary>
    /// Set at the end of Dispose so that a second call returns at once instead of disposing the
    /// charge points and the communication manager again.
    /// </summary>
    private bool _isDisposed;
    /// <summary>
    /// Answers, for one absolute communication object number, whether that object is switched on.
    /// GetActiveChargePointCo asks it for every CoChargePoint value of every slot that gets a
    /// charge point.
    /// </summary>
    private readonly Func<uint, bool> _isCoActivePredicate;
    /// <summary>
    /// Multi-point controllers, one per Modbus IP endpoint, so that several slots pointing at the
    /// same endpoint reuse one instance. Nothing in this class removes entries, so a later
    /// CreateChargePoints call finds the controllers stored by an earlier call.
    /// </summary>
    private readonly List<IMultiChargePoint> _multiChargePointStore = new List<IMultiChargePoint>();
    /// <summary>
    /// Handed to every created charge point through InitModbusConnection and disposed by Dispose
    /// after the charge points.
    /// </summary>
    private readonly IModbusCommunicationManager _commManager;

    /// <summary>
    /// A null value marks a slot that exists but has no charge point (not yet created, disabled, or
    /// failing a sanity check). A missing key marks a slot whose creation step threw.
    /// CreateChargePoints and GetChargePointForCo both lock on this dictionary itself.
    /// </summary>
    public Dictionary<uint, ChargePointEntry?> ChargePointEntryCollection { get; } = new Dictionary<uint, ChargePointEntry?>();

    private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(ChargePointManager).FullName);

    /// <summary>
    /// Only stores its two dependencies and pre-fills every slot below MAX_COUNT_CHARGEPOINT with a
    /// null entry. No device is contacted until CreateChargePoints runs.
    /// </summary>
    public ChargePointManager(Func<uint, bool> isCoActivePredicate, IModbusCommunicationManager commManager)
    {
      _isCoActivePredicate = isCoActivePredicate;
      _commManager = commManager;

      // Creation and initialization of charge points
      for (uint slot = 0; slot < EtsConfiguration.MAX_COUNT_CHARGEPOINT; ++slot)
      {
        // Because of these placeholders, a lookup made before CreateChargePoints logs a missing
        // entry for its slot rather than an index out of scope.
        ChargePointEntryCollection[slot] = null;
      }
    }

    /// <summary>
    /// The charge points are disposed first and the communication manager second, so each charge
    /// point is released before the manager it was initialised with.
    /// </summary>
    public void Dispose()
    {
      if (_isDisposed)
        return;

      foreach (var kv in ChargePointEntryCollection)
      {
        var entry = kv.Value;

        if (entry != null)
        {
          // The entry is a nullable value type, so .Value reaches the ChargePointEntry itself once
          // the null check has passed.
          entry.Value.ChargePoint.Dispose();
        }
      }

      _commManager.Dispose();
      // After clearing, no key is left, so GetChargePointForCo reports every number as out of
      // scope and returns its empty tuple.
      ChargePointEntryCollection.Clear();
      _isDisposed = true;
    }

    /// <summary>
    /// Rebuilds the whole slot table from etsConfiguration, and both delegate getters receive the
    /// one-based slot number. If any slot recorded a configuration error, a
    /// ComponentConfigException with the slot-to-component pairs is thrown after the lock is
    /// released, and the slots that did build stay in the collection. An
    /// EChargeSerialPortDefectException ends the loop and leaves the method at once, so only the
    /// slots handled up to that point are present.
    /// </summary>
    public void CreateChargePoints(EtsConfiguration etsConfiguration,
                                   ErrorHandlerDelegateProviderGetter getErrorHandlerDelegates,
                                   ExternalElectricMeterDelegateProviderGetter getExternalElectricMeterDelegates)
    {
      Logger.Info("Create charge points");
      // A new sanitizer is made for each call, so used IDs and IP configurations only span the
      // slots of this one configuration. Serial IDs of charge points and of external meters share
      // one set, and their IP configurations share another.
      var sanitizer = new ConfigurationSanitizer();

      lock (ChargePointEntryCollection)
      {
        // Clearing drops the five null placeholders from the constructor, and the charge points of
        // an earlier call once they are disposed. Afterwards only slots present in the
        // configuration have keys, each added exactly once.
        foreach (var entry in ChargePointEntryCollection.Values)
          entry?.ChargePoint.Dispose();
        ChargePointEntryCollection.Clear();

        // First step: Create all of the charge points
        for (var workingOnIndex = 0u; workingOnIndex < etsConfiguration.EtsChargePoints.Length; ++workingOnIndex)
        {
          // Copies the loop variable so that the lambda captures the value of this iteration.
          var index = workingOnIndex;

          // Everything inside runs under the exception wrapper. If a step throws, the slot is
          // logged, recorded as a ChargePoint error and gets no key in the collection, and the
          // loop moves on to the next slot.
          sanitizer.DoActionAndHandleExceptionAsConfigurationError(index, ComponentConfigException.Component.ChargePoint, () =>
          {
            var chargePointConfig = etsConfiguration.EtsChargePoints[index];

            // A type whose low 16 bits are all zero, such as 0 or 0x10000, is treated as Unknown.
            // Unknown then fails the transport check, so the slot ends up with a null entry.
            if ((chargePointConfig.ChargePointType & (ChargePointType)UInt16.MaxValue) == 0)
            {
              chargePointConfig.ChargePointType = ChargePointType.Unknown;
            }

            Logger.Info($"   Slot {index + 1}: {chargePointConfig.ChargePointType:G}");

            // Failed without an exception means either a disabled component (client ID 0, the
            // disabled address, Unknown type) or a clash with an earlier slot. Only the clash is
            // recorded as an error.
            var chargePointConfigResult = sanitizer.DoChargePointSanityChecks(index, chargePointConfig);

            // Stays null unless every creation step succeeds. This decides below whether the slot
            // gets a real entry or a null one.
            IGridInterruptableChargePoint gridInterruptableCp = null;

            if ( chargePointConfigResult == SanityCheckResult.Passed )
            {
              IElectricMeter externalEM = null;

              // The meter is built inside its own wrapper. A bad meter configuration records an
              // ExternalElectricMeter error for the slot, but the charge point is still created,
              // with externalEM left null. A serial port defect is rethrown by this inner wrapper
              // and then again by the outer one.
              if( chargePointConfig.ExternalElectricMeter != null )
              {
                sanitizer.DoActionAndHandleExceptionAsConfigurationError(index, ComponentConfigException.Component.ExternalElectricMeter, () =>
                {
                  Logger.Info($"   Slot {index + 1}: ExternalElectricMeter configured");
                  var result = sanitizer.DoExternalElectricMeterSanityChecks(index, chargePointConfig.ExternalElectricMeter.Value);

                  if( result == SanityCheckResult.Passed )
                  {
                    // Receives the one-based slot number, as do the decoders built for it.
                    externalEM = CreateElectricMeter(index + 1, chargePointConfig.ExternalElectricMeter.Value);
                  }
                });
              }

              // Create the charge point
              IChargePoint chargePointTemp = CreateChargePoint(index + 1,
                                                               chargePointConfig,
                                                               externalEM, 
                                                               getErrorHandlerDelegates(index + 1),
                                                               getExternalElectricMeterDelegates(index + 1));

              // Enable grid interruptable decorator charge point
              if (chargePointTemp != null)
              {
                // Every created charge point is wrapped in a grid-interruption decorator, and the
                // 6 A variant also learns whether load management is enabled. Any other
                // GridInterruption value throws, which the wrapper records as a ChargePoint error
                // for this slot.
                switch (etsConfiguration.EtsCommon.GridInterruption)
                {
                  case GridInterruptionType.Interrupt0A:
                    gridInterruptableCp = new GridInterruptableChargePoint(chargePointTemp, GridInterruptionType.Interrupt0A);
                    break;
                  case GridInterruptionType.Interrupt6A:
                    gridInterruptableCp = new GridInterruptableChargePoint(chargePointTemp, GridInterruptionType.Interrupt6A, etsConfiguration.EtsLoadManagement.IsEnabled);
                    break;
                  default:
                    throw new ArgumentOutOfRangeException();
                }
              }
            }

            // Null here when a sanity check failed or CreateChargePoint returned null.
            if (gridInterruptableCp != null)
            {
              // Each slot owns a block of 50 communication object numbers: slot index 2 adds 100
              // to every CoChargePoint value. GetChargePointForCo reverses this with co / 50 - 1.
              var slotCoOffset = index * 50;
              var chargePointEntry = new ChargePointEntry
              {
                Index = index,
                ChargePointType = chargePointConfig.ChargePointType,
                ChargePoint = gridInterruptableCp,
                ActiveCommunicationObjectList = GetActiveChargePointCo(slotCoOffset)
              };

              // The Modbus connection is opened before the entry is stored, so if this call
              // throws, the slot gets no key.
              gridInterruptableCp.InitModbusConnection(_commManager);
              Logger.Info($"   Modbus initialized successfully");

              ChargePointEntryCollection.Add(index, chargePointEntry);
            }
            else
            {
              Logger.Info($"   Slot unused");
              // A null entry keeps the key, so lookups for this slot log a missing entry rather
              // than an index out of scope.
              ChargePointEntryCollection.Add(index, null);
            }
          });
        }
      }

      // Checked after the lock is released. It holds clashes found by the sanity checks as well as
      // exceptions caught by the wrapper.
      if(sanitizer.SlotsWithConfigError.Count > 0)
      {
        throw new ComponentConfigException(sanitizer.SlotsWithConfigError);
      }
    }

    /// <summary>
    /// Keeps the bookkeeping for one run, the serial IDs and IP configurations claimed so far, and
    /// collects configuration errors per one-based slot. Its checks return Failed both for a
    /// component switched off on purpose and for a clash, and only clashes and caught exceptions
    /// are written to SlotsWithConfigError.
    /// </summary>
    private class ConfigurationSanitizer
    {
      /// <summary>
      /// Serial Modbus client IDs already claimed by a charge point or an external meter of any
      /// slot.
      /// </summary>
      private readonly List<byte> _usedIDs = new List<byte>();
      /// <summary>
      /// IP configurations already claimed. They are compared through ModbusIpDeviceConfig.Equals,
      /// so a new configuration clashes according to the rules set out there.
      /// </summary>
      private readonly List<ModbusIpDeviceConfig> _usedIPs = new List<ModbusIpDeviceConfig>();

      /// <summary>
      /// Maps the one-based slot number to the component that failed. CreateChargePoints reads it
      /// to build the final exception.
      /// </summary>
      public IDictionary<uint, ComponentConfigException.Component> SlotsWithConfigError { get; } = new Dictionary<uint, ComponentConfigException.Component>();

      /// <summary>
      /// The transport implied by the charge point type picks the check. A type that
      /// GetTransportType does not list throws, and the wrapper records it. A pass claims the ID or
      /// IP configuration even if a later step for the slot fails.
      /// </summary>
      public SanityCheckResult DoChargePointSanityChecks(uint index, EtsChargePoint chargePointConfig)
      {
        SanityCheckResult result;

        switch (GetTransportType(chargePointConfig))
        {
          case TransportType.Serial:
            // index + 1 hands on the one-based slot number, which is the key used for errors.
            result = DoSerialSanityChecks(ComponentConfigException.Component.ChargePoint, index + 1, chargePointConfig.ModbusClientId);
            break;
          case TransportType.IP:
            // How the IP device is identified depends on the type.
            var modbusIpDevice = GetModbusIpDeviceConfig(chargePointConfig);
            result = DoIpSanityChecks(ComponentConfigException.Component.ChargePoint, index + 1, modbusIpDevice);
            break;
          case TransportType.Unknown:
            Logger.Info("   TransportType 'unknown' disables ChargePoint");
            result = SanityCheckResult.Failed;
            break;
          default:
            throw new ArgumentOutOfRangeException();
        }

        return result;
      }

      /// <summary>
      /// Example: two slots of the port-distinguished type on one address with ports 502 and 503
      /// give unequal configurations, and both pass. Two single-device types on one address are
      /// equal, and the second is turned away.
      /// </summary>
      private ModbusIpDeviceConfig GetModbusIpDeviceConfig(EtsChargePoint chargePointConfig)
      {
        switch ( chargePointConfig.ChargePointType )
        {
          case ChargePointType.mennekesAmedioProfessional_V_5_12:
            return ModbusIpDeviceConfig.MultiDeviceByPort(chargePointConfig.ChargePointModbusIpEndPoint);
          case ChargePointType.alfenEveDoubleProLine:
            return ModbusIpDeviceConfig.MultiDeviceByIdentifier(chargePointConfig.ChargePointModbusIpEndPoint, chargePointConfig.ModbusClientId);
          default:
            return ModbusIpDeviceConfig.SingleDevice(chargePointConfig.ChargePointModbusIpEndPoint);
        }
      }

      /// <summary>
      /// The meter's own connection type picks the check. A TCP meter always claims its whole
      /// address as a single device, and an RTU meter draws from the same ID set as serial charge
      /// points. None switches the meter off without recording an error.
      /// </summary>
      public SanityCheckResult DoExternalElectricMeterSanityChecks(uint index, EtsChargePoint.ExternalElectricMeterConfig config)
      {
        SanityCheckResult result;

        switch (config.ConnectionType)
        {
          case EtsChargePoint.ModbusConnectionType.None:
            Logger.Info("   ModbusConnectionType 'none' disables ExternalElectricMeter");
            result = SanityCheckResult.Failed;
            break;
          case EtsChargePoint.ModbusConnectionType.Tcp:
            result = DoIpSanityChecks(ComponentConfigException.Component.ExternalElectricMeter, index + 1, ModbusIpDeviceConfig.SingleDevice(config.ExternalElectricMeterModbusIpEndPoint));
            break;
          case EtsChargePoint.ModbusConnectionType.Rtu:
            result = DoSerialSanityChecks(ComponentConfigException.Component.ExternalElectricMeter, index + 1, config.ModbusClientId);
            break;
          default:
            throw new ArgumentOutOfRangeException();
        }

        return result;
      }

      /// <summary>
      /// Runs one slot's creation step. A serial port defect is logged and rethrown, which aborts
      /// the whole run. Any other exception is logged and recorded under the 1-based slot number,
      /// and the loop carries on with the next slot. A slot already recorded (a faulty meter whose
      /// charge point then fails as well) keeps the later component.
      /// </summary>
      public void DoActionAndHandleExceptionAsConfigurationError(uint index, ComponentConfigException.Component component, Action action)
      {
        try
        {
          action();
        }
        catch (EChargeSerialPortDefectException serialPortException)
        {
          Logger.Fatal($"Create {ToDescriptionString(component)} {index + 1} failed: {serialPortException.Message}");
          // Rethrowing also escapes any enclosing wrapper, which logs the exception once more and
          // rethrows it, ending CreateChargePoints.
          throw;
        }
        catch (NullReferenceException nullException)
        {
          // For a null reference only the message is logged, while the general case below logs the
          // whole exception.
          Logger.Fatal($"Create {ToDescriptionString(component)} {index + 1} failed: {nullException.Message}");
          // Do not stop other charge points from being created, but mark this one as undefined and raise an error later.
          SlotsWithConfigError[index + 1] = component;
        }
        catch (Exception ex)
        {
          Logger.Fatal($"Create {ToDescriptionString(component)} {index + 1} failed.", ex);
          // Do not stop other charge points from being created, but mark this one as undefined and raise an error later.
          SlotsWithConfigError[index + 1] = component;
        }
      }

      /// <summary>
      /// Gives the name used in log lines and throws for any other component value.
      /// </summary>
      private static string ToDescriptionString(ComponentConfigException.Component component)
      {
        switch (component)
        {
          case ComponentConfigException.Component.ChargePoint:
            return "ChargePoint";
          case ComponentConfigException.Component.ExternalElectricMeter:
            return "ExternalElectricMeter";
          default:
            throw new ArgumentOutOfRangeException(nameof(component), component, null);
        }
      }

      /// <summary>
      /// Client ID 0 switches the component off without an error. Example: a serial charge point
      /// with ID 3 in slot 1 claims 3, and a meter with RTU ID 3 in slot 2, whose charge point
      /// passed, is then recorded as a clash for slot 2.
      /// </summary>
      private SanityCheckResult DoSerialSanityChecks(ComponentConfigException.Component component, uint slot, byte modbusClientId)
      {
        if (modbusClientId == 0)
        {
          Logger.Info($"   ModbusClientId '0' disables {ToDescriptionString(component)}");
          return SanityCheckResult.Failed;
        }

        if (_usedIDs.Contains(modbusClientId))
        {
          Logger.Error($"   ModbusClientId {modbusClientId} already in use");
          // The error is recorded and Failed returned, so the caller skips creating this component
          // without an exception.
          SlotsWithConfigError.Add(slot, component);
          return SanityCheckResult.Failed;
        }

        _usedIDs.Add(modbusClientId);
        return SanityCheckResult.Passed;
      }

      /// <summary>
      /// The disabled-address check comes first, so a disabled device whose port or unit ID is also
      /// 0 counts as unused and not as an error. A missing port or unit ID throws instead of
      /// returning, and the wrapper records that for the slot.
      /// </summary>
      private SanityCheckResult DoIpSanityChecks(ComponentConfigException.Component component, uint slot, ModbusIpDeviceConfig modbusIPDevice)
      {
        if (modbusIPDevice.IsDisabled())
        {
          Logger.Info($"   IP-Address '{ModbusIpDeviceConfig.DisabledByIP}' disables {ToDescriptionString(component)}");
          return SanityCheckResult.Failed;
        }

        if (modbusIPDevice.IsPortMissing())
        {
          throw new Exception("Missing TCP Port configuration.");
        }

        if (modbusIPDevice.IsUnitIdentifierMissing())
        {
          throw new Exception("Missing Modbus Id configuration.");
        }

        // Contains uses the overridden Equals, so a clash also covers configurations of other
        // kinds on the same address.
        if (_usedIPs.Contains(modbusIPDevice))
        {
          Logger.Error($"   IP-Config {modbusIPDevice} already in use");
          SlotsWithConfigError.Add(slot, component);
          return SanityCheckResult.Failed;
        }

        _usedIPs.Add(modbusIPDevice);
        return SanityCheckResult.Passed;
      }
    }

    /// <summary>
    /// Identifies a Modbus IP device for clash detection: an address plus a discriminator whose
    /// meaning depends on the kind, which is nothing, a TCP port or a unit ID. Instances come only
    /// from the three factory methods, because the constructor is private.
    /// </summary>
    public class ModbusIpDeviceConfig
    {
      /// <summary>
      /// The address that marks a component as switched off in the configuration.
      /// </summary>
      public static readonly IPAddress DisabledByIP = IPAddress.Parse("0.0.0.0");
      private readonly IPAddress _address;
      private readonly ConfigType _configType;
      /// <summary>
      /// 0 for single devices, the port for the port kind and the unit ID for the identifier kind.
      /// In the last two kinds, 0 means the value was not configured.
      /// </summary>
      private readonly int _additionalDiscriminator;

      private enum ConfigType
      {
        Single, MultiByPort, MultiByUnitIdentifier
      }

      public static ModbusIpDeviceConfig SingleDevice(IPEndPoint ipEndPoint)
      {
        return new ModbusIpDeviceConfig(ConfigType.Single, ipEndPoint);
      }

      public static ModbusIpDeviceConfig MultiDeviceByPort(IPEndPoint ipEndPoint)
      {
        return new ModbusIpDeviceConfig(ConfigType.MultiByPort, ipEndPoint);
      }

      public static ModbusIpDeviceConfig MultiDeviceByIdentifier(IPEndPoint ipEndPoint, byte unitIdentifier)
      {
        return new ModbusIpDeviceConfig(ConfigType.MultiByUnitIdentifier, ipEndPoint, unitIdentifier);
      }

      /// <summary>
      /// unitIdentifier is read only for the identifier kind, and its default of 1 is otherwise
      /// unused. Of ipEndPoint, only the address is kept, plus the port for the port kind.
      /// </summary>
      private ModbusIpDeviceConfig(ConfigType configType, IPEndPoint ipEndPoint, byte unitIdentifier = 1)
      {
        _address = ipEndPoint.Address;
        _configType = configType;

        switch (_configType)
        {
          case ConfigType.Single:
            _additionalDiscriminator = 0;
            break;
          case ConfigType.MultiByPort:
            _additionalDiscriminator = ipEndPoint.Port;
            break;
          case ConfigType.MultiByUnitIdentifier:
            _additionalDiscriminator = unitIdentifier;
            break;
          default:
            throw new ArgumentOutOfRangeException(nameof(configType), configType, null);
        }
      }

      public bool IsDisabled()
      {
        return DisabledByIP.Equals(_address);
      }

      /// <summary>
      /// Only the port kind can lack its port, and the other kinds always answer false.
      /// </summary>
      public bool IsPortMissing()
      {
        if ( _configType == ConfigType.MultiByPort )
        {
          return _additionalDiscriminator.Equals(0);
        }

        return false;
      }

      public bool IsUnitIdentifierMissing()
      {
        if (_configType == ConfigType.MultiByUnitIdentifier)
        {
          return _additionalDiscriminator.Equals(0);
        }

        return false;
      }

      /// <summary>
      /// The addresses must match. Two kinds on the same address count as equal, so a single device
      /// and a multi device cannot share an address. Within one kind the discriminator decides:
      /// single devices on one address always clash, since both hold 0, and multi devices clash
      /// only on an equal port or unit ID.
      /// </summary>
      public override bool Equals(object obj)
      {
        if (obj == null || GetType() != obj.GetType())
        {
          return false;
        }
        var that = (ModbusIpDeviceConfig) obj;

        if (!_address.Equals(that._address))
          return false;

        // Answering true here is what makes different kinds on one address a clash.
        if (_configType != that._configType)
          return true;

        return _additionalDiscriminator.Equals(that._additionalDiscriminator);
      }

      /// <summary>
      /// Equal configurations always share an address, so hashing only the address stays in step
      /// with Equals.
      /// </summary>
      public override int GetHashCode()
      {
        var hashCode = -1704098291;
        // Configs of different kinds on one address count as equal, so only the address is hashed.
        hashCode = hashCode * -1521134295 + EqualityComparer<IPAddress>.Default.GetHashCode(_address);
        return hashCode;
      }

      /// <summary>
      /// Used in the duplicate log line: the port kind prints address:port, and the identifier kind
      /// prints the address followed by /ID and the unit ID.
      /// </summary>
      public override string ToString()
      {
        switch (_configType)
        {
          case ConfigType.Single:
            return $"{_address}";
          case ConfigType.MultiByPort:
            return $"{_address}:{_additionalDiscriminator}";
          case ConfigType.MultiByUnitIdentifier:
            return $"{_address} /ID{_additionalDiscriminator}";
          default:
            throw new ArgumentOutOfRangeException();
        }
      }
    }

    /// <summary>
    /// Builds a generic meter from four optional register groups and a connection, with the client
    /// ID cast to the individual address type. Any decoder or connection setting it cannot map
    /// throws, and the meter's wrapper records that for the slot.
    /// </summary>
    private static IElectricMeter CreateElectricMeter(uint slot, EtsChargePoint.ExternalElectricMeterConfig etsEEM)
    {
      var eemCurrentCfg = GetCurrentConfigFromEtsConfig(slot, etsEEM);
      var eemPowerCfg = GetPowerConfigFromEtsConfig(slot, etsEEM);
      var eemEnergyCfg = GetEnergyConfigFromEtsConfig(slot, etsEEM);
      var errorConfig = GetErrorConfigFromEtsConfig(slot, etsEEM);

      var registerConfig = new RegistersConfiguration(eemCurrentCfg, eemPowerCfg, eemEnergyCfg, errorConfig);
      var modbusProvider = GetModbusAccessProviderFromEtsConfig(etsEEM);

      return new GenericElectricMeter(slot, (ModbusIndividualAddress)etsEEM.ModbusClientId, registerConfig, modbusProvider);
    }

    /// <summary>
    /// Null when the meter is set to power only. Three-phase meters read L1 to L3, single-phase
    /// meters only L1, and the fourth position, a sum register, is always null for current.
    /// </summary>
    private static RegistersConfiguration<CurrentValue>? GetCurrentConfigFromEtsConfig(uint slot, EtsChargePoint.ExternalElectricMeterConfig etsEEM)
    {
      if (etsEEM.CurrentPowerConfig == EtsChargePoint.CurrentPowerConfigType.PowerOnly)
      {
        return null;
      }

      var registerType = etsEEM.IsCurrentInputRegister ? ModbusRegisterType.InputRegister : ModbusRegisterType.HoldingRegister;
      var decoder = GetDecoder(slot, "Current", etsEEM.DecoderCurrent, etsEEM.IsBigEndian, etsEEM.RegWidthCurrent, etsEEM.ScalingCurrent);

      return etsEEM.IsThreePhasesConnection
        ? new RegistersConfiguration<CurrentValue>(etsEEM.RegAddrCurrentL1, etsEEM.RegAddrCurrentL2, etsEEM.RegAddrCurrentL3, null, registerType, decoder)
        : new RegistersConfiguration<CurrentValue>(etsEEM.RegAddrCurrentL1, null, null, null, registerType, decoder);
    }

    /// <summary>
    /// Mirrors the current configuration: null when the meter is set to current only, otherwise
    /// per-phase power registers chosen the same way.
    /// </summary>
    private static RegistersConfiguration<PowerValue>? GetPowerConfigFromEtsConfig(uint slot, EtsChargePoint.ExternalElectricMeterConfig etsEEM)
    {
      if (etsEEM.CurrentPowerConfig == EtsChargePoint.CurrentPowerConfigType.CurrentOnly)
      {
        return null;
      }

      var registerType = etsEEM.IsPowerInputRegister ? ModbusRegisterType.InputRegister : ModbusRegisterType.HoldingRegister;
      var decoder = GetDecoder(slot, "Power", etsEEM.DecoderPower, etsEEM.IsBigEndian, etsEEM.RegWidthPower, etsEEM.ScalingPower);

      return etsEEM.IsThreePhasesConnection
        ? new RegistersConfiguration<PowerValue>(etsEEM.RegAddrPowerL1, etsEEM.RegAddrPowerL2, etsEEM.RegAddrPowerL3, null, registerType, decoder)
        : new RegistersConfiguration<PowerValue>(etsEEM.RegAddrPowerL1, null, null, null, registerType, decoder);
    }

    /// <summary>
    /// Null when energy is not used. UsePhases reads per-phase registers as current and power do,
    /// while UseSum reads only the sum register.
    /// </summary>
    private static RegistersConfiguration<EnergyValue>? GetEnergyConfigFromEtsConfig(uint slot, EtsChargePoint.ExternalElectricMeterConfig etsEEM)
    {
      if (etsEEM.EnergyConfiguration == EtsChargePoint.EnergyConfigurationType.NotUsed)
      {
        return null;
      }

      var registerType = etsEEM.IsEnergyInputRegister ? ModbusRegisterType.InputRegister : ModbusRegisterType.HoldingRegister;
      var decoder = GetDecoder(slot, "Energy", etsEEM.DecoderEnergy, etsEEM.IsBigEndian, etsEEM.RegWidthEnergy, etsEEM.ScalingEnergy);

      switch (etsEEM.EnergyConfiguration)
      {
        case EtsChargePoint.EnergyConfigurationType.UsePhases:
          return etsEEM.IsThreePhasesConnection
            ? new RegistersConfiguration<EnergyValue>(etsEEM.RegAddrEnergyL1, etsEEM.RegAddrEnergyL2, etsEEM.RegAddrEnergyL3, null, registerType, decoder)
            : new RegistersConfiguration<EnergyValue>(etsEEM.RegAddrEnergyL1, null, null, null, registerType, decoder);
        case EtsChargePoint.EnergyConfigurationType.UseSum:
          return new RegistersConfiguration<EnergyValue>(null, null, null, etsEEM.RegAddrEnergySum, registerType, decoder);
        // NotUsed cannot get here because of the early return. Any other value throws together
        // with it.
        case EtsChargePoint.EnergyConfigurationType.NotUsed:
        default:
          throw new ArgumentOutOfRangeException(nameof(etsEEM.EnergyConfiguration), etsEEM.EnergyConfiguration, null);
      }
    }

    /// <summary>
    /// The error register always uses an unsigned decoder with unity scaling, and only its width
    /// and byte order follow the configuration. The threshold is passed to
    /// RegisterConfigurationError.
    /// </summary>
    private static RegisterConfigurationError? GetErrorConfigFromEtsConfig(uint slot, EtsChargePoint.ExternalElectricMeterConfig etsEEM)
    {
      if (!etsEEM.HasErrorRegister)
      {
        return null;
      }

      var registerType = etsEEM.IsErrorInputRegister ? ModbusRegisterType.InputRegister : ModbusRegisterType.HoldingRegister;
      var decoder = GetDecoder(slot, "Error", EtsChargePoint.DecoderType.UInt, etsEEM.IsBigEndian, etsEEM.RegWidthError, EtsChargePoint.ScalingType.Unity);

      return new RegisterConfigurationError(etsEEM.RegAddrError, registerType, decoder, etsEEM.ErrorThreshold);
    }

    /// <summary>
    /// Picks a decoder by number type and register width. Any type not listed, or a width other
    /// than 16, 32 or 64 bits, falls through to the exception at the end.
    /// </summary>
    private static IElectricMeterValueDecoder GetDecoder(uint slot, string description, EtsChargePoint.DecoderType decoderType, 
                                                                            bool isBigEndian, 
                                                                            EtsChargePoint.RegisterWidthType registerWidth, 
                                                                            EtsChargePoint.ScalingType scaling)
    {
      var endianness = isBigEndian ? ElectricMeterValueDecoder.Endianness.BigEndian : ElectricMeterValueDecoder.Endianness.LittleEndian;

      switch (decoderType)
      {
        // This decoder type fixes its own byte order and width, so isBigEndian and registerWidth
        // are ignored and only logged.
        case EtsChargePoint.DecoderType.Iskra:
          Logger.Info($"Ignore byte-order. {decoderType} is always little-endian.");
          Logger.Info($"Ignore register size. {decoderType} is always 32bit.");
          return new IskraDecoder(slot, description, scaling.Factor());
        case EtsChargePoint.DecoderType.UInt:
          // Example: UInt with two registers gives the 32-bit unsigned decoder, with the chosen
          // byte order and scaling factor.
          if (registerWidth == EtsChargePoint.RegisterWidthType.OneRegister_16Bits)
            return new UInt16Decoder(slot, description, endianness, scaling.Factor());
          if (registerWidth == EtsChargePoint.RegisterWidthType.TwoRegisters_32Bits)
            return new UInt32Decoder(slot, description, endianness, scaling.Factor());
          if (registerWidth == EtsChargePoint.RegisterWidthType.FourRegisters_64Bits)
            return new UInt64Decoder(slot, description, endianness, scaling.Factor());
          break;
        case EtsChargePoint.DecoderType.Int:
          if (registerWidth == EtsChargePoint.RegisterWidthType.OneRegister_16Bits)
            return new Int16Decoder(slot, description, endianness, scaling.Factor());
          if (registerWidth == EtsChargePoint.RegisterWidthType.TwoRegisters_32Bits)
            return new Int32Decoder(slot, description, endianness, scaling.Factor());
          if (registerWidth == EtsChargePoint.RegisterWidthType.FourRegisters_64Bits)
            return new Int64Decoder(slot, description, endianness, scaling.Factor());
          break;
        // The float widths map to IEEE 754 half, single and double precision.
        case EtsChargePoint.DecoderType.Float:
          if (registerWidth == EtsChargePoint.RegisterWidthType.OneRegister_16Bits)
            return new Ieee754HalfFloatDecoder(slot, description, endianness, scaling.Factor());
          if (registerWidth == EtsChargePoint.RegisterWidthType.TwoRegisters_32Bits)
            return new Ieee754SingleDecoder(slot, description, endianness, scaling.Factor());
          if (registerWidth == EtsChargePoint.RegisterWidthType.FourRegisters_64Bits)
            return new Ieee754DoubleDecoder(slot, description, endianness, scaling.Factor());
          break;
      }

      throw new ArgumentOutOfRangeException(nameof(decoderType), decoderType, $"Decoder {decoderType} and register width {registerWidth} unsupported");
    }

    /// <summary>
    /// Returns a provider for the meter's own connection. None throws, but the sanity check already
    /// stops meters set to None before they are created.
    /// </summary>
    private static ModbusAccessProvider GetModbusAccessProviderFromEtsConfig(EtsChargePoint.ExternalElectricMeterConfig etsEEM)
    {
      switch (etsEEM.ConnectionType)
      {
        case EtsChargePoint.ModbusConnectionType.Tcp:
          // A new endpoint is built from the configured address and port.
          var ipSettings = new ModbusIpSettings(new IPEndPoint(etsEEM.ExternalElectricMeterModbusIpEndPoint.Address, etsEEM.ExternalElectricMeterModbusIpEndPoint.Port), false);
          Logger.Info($"      IP settings: {ipSettings.ModbusEndPoint.Address}:{ipSettings.ModbusEndPoint.Port}");
          return new ModbusAccessProvider(ipSettings);
        case EtsChargePoint.ModbusConnectionType.Rtu:
          // Data bits are 8 or 7. The stop-bit setting is cast straight to the System.IO.Ports
          // enum, so its numbers must match that enum.
          var nbrOfDataBits = etsEEM.IsEightDataBits ? 8 : 7;
          var serialSettings =
            new ModbusSerialSettings(true, etsEEM.SerialBaudRate.AsSupportedBaudrates(), etsEEM.SerialParity, nbrOfDataBits, (System.IO.Ports.StopBits)etsEEM.StopBits);
          Logger.Info($"      Serial settings: {serialSettings}");
          return new ModbusAccessProvider(serialSettings);
        case EtsChargePoint.ModbusConnectionType.None:
        default:
          throw new ArgumentOutOfRangeException(nameof(etsEEM.ConnectionType), etsEEM.ConnectionType, $"Invalid connection connection type");
      }
    }

    /// <summary>
    /// Returns the controller for an endpoint, creating and storing it on first use.
    /// IPEndPoint.Equals compares address and port, so the same address with another port gets its
    /// own controller. Example: two slots of one multi-point type at the same endpoint share one
    /// controller, and each adds its charge point through CreateInstance.
    /// </summary>
    private IMultiChargePoint GetMultiPointInstance(IPEndPoint ipEndPoint, Func<IPEndPoint, IMultiChargePoint> createNewMultiChargePoint)
    {
      var instance = _multiChargePointStore.FirstOrDefault(entry => ipEndPoint.Equals(entry.ModbusIPEndPoint));
      if (instance == null)
      {
        instance = createNewMultiChargePoint(ipEndPoint);
        _multiChargePointStore.Add(instance);
      }

      return instance;
    }

    /// <summary>
    /// The charge point type fixes the transport. Unknown switches the slot off through the sanity
    /// check, and any type not listed throws, which the wrapper records as a ChargePoint error.
    /// </summary>
    private static TransportType GetTransportType(EtsChargePoint etsCp)
    {
      switch (etsCp.ChargePointType)
      {
        case ChargePointType.abbTerraAc:
        case ChargePointType.ablEMH1_1W2201:
        case ChargePointType.ablEMH1_1W1121:
        case ChargePointType.ablEMH1_1W2221:
        case ChargePointType.ablEMH1_basic_1W2208:
        case ChargePointType.mennekesAmtronCompact:
        case ChargePointType.stoehrBaseLineRTU:
        case ChargePointType.stoehrDesignLineRTU:
        case ChargePointType.stoehrDesignTowerRTU:
        case ChargePointType.heidelbergEnergyControl:
        case ChargePointType.schrackIChargeCionHome:
        case ChargePointType.schrackIChargeCionSemipublic:
          return TransportType.Serial;
        case ChargePointType.abbEvLunicProS_V3_10_16:
        case ChargePointType.abbEvLunicProM_V1_11:
        case ChargePointType.ebeeAll_V5_12:
        case ChargePointType.kebaKeContactP30CSeries_V3_10_16:
        case ChargePointType.kebaKeContactP30XSeries_V1_11:
        case ChargePointType.mennekesAmtronXtra:
        case ChargePointType.mennekesAmtronPremium:
        case ChargePointType.mennekesAmtronProfessional_V_5_12:
        case ChargePointType.mennekesAmedioProfessional_V_5_12:
        case ChargePointType.mennekesAmtronChargeControl11:
        case ChargePointType.mennekesAmtronChargeControl11C2:
        case ChargePointType.heidelbergConnectHome:
        case ChargePointType.alfenEveSingleSLine:
        case ChargePointType.alfenEveSingleProLine:
        case ChargePointType.alfenEveDoubleProLine:
        case ChargePointType.eweGoWallboxSmartLight:
        case ChargePointType.eweGoWallboxSmart:
        case ChargePointType.schneiderEvLinkWallboxG4Smart:
        case ChargePointType.schrackIChargeCionPro:
        case ChargePointType.goeChargerGemini:
        case ChargePointType.goeChargerGeminiFlex:
        case ChargePointType.goeChargerHomeFix:
        case ChargePointType.goeChargerHomePlus:
          return TransportType.IP;
        case ChargePointType.Unknown:
          return TransportType.Unknown;
        default:
          throw new ArgumentOutOfRangeException("Unknown ChargePointType");
      }
    }

    /// <summary>
    /// Resolves an absolute communication object number to the charge point, its zero-based slot
    /// index and the object relative to the slot. A number below the offset, a slot with no key or
    /// a null entry, or an object not active for that slot all lead to (null, 0, 0).
    /// </summary>
    public Tuple<IGridInterruptableChargePoint, uint, CoChargePoint> GetChargePointForCo(uint co)
    {
      if (co < EtsConfiguration.ChargePointCommunicationObjectOffset)
      {
        Logger.Debug($"Communication object number {co} is out of assigned range.");
        return new Tuple<IGridInterruptableChargePoint, uint, CoChargePoint>(null, 0, 0);
      }

      try
      {
        lock (ChargePointEntryCollection)
        {
          // Reverses the index * 50 offset: co 112 gives index 112 / 50 - 1 = 1 and relative value
          // 112 - 50 = 62. This only maps back to the right slot for enum values from 50 to 99. A
          // co below 50 wraps to uint.MaxValue in unchecked arithmetic and finds no key.
          var index = co / 50u - 1u;

          // A slot whose creation threw has no key.
          if (ChargePointEntryCollection.ContainsKey(index))
          {
            // Enum.GetName returns null when the relative value names no member, and the name is
            // only used for logging.
            var coShortName = Enum.GetName(typeof(CoChargePoint), co - index * 50u);
            var chargePointEntry = ChargePointEntryCollection[index];
            if (chargePointEntry == null)
            {
              Logger.Debug($"Missing entry for Communication object number {co} ({coShortName}).");
            }
            else
            {
              // The active list holds absolute numbers, so co itself is looked up. An object that
              // is neither on the web page list nor accepted by the predicate is turned away here.
              if (chargePointEntry?.ActiveCommunicationObjectList?.Contains(co) == true)
              {
                // The same relative value as in the log name, computed from the entry's own Index.
                var result = (CoChargePoint) (co - chargePointEntry?.Index * 50u);
                Logger.Debug($"Get charge point for co = {co} ({result:G}) has index = {chargePointEntry?.Index}");
                return new Tuple<IGridInterruptableChargePoint, uint, CoChargePoint>(chargePointEntry?.ChargePoint, index, result);
              }

              Logger.Error($"Get charge point for co {co} ({coShortName}) failed.");
            }
          }
          else
          {
            Logger.Debug($"Index is out of scope for Communication object number {co}.");
          }
        }
      }
      catch (Exception ex)
      {
        // Logs and rethrows. The lock statement has already released the dictionary by the time
        // this runs.
        Logger.Error($"Get charge point for co {co} failed: {ex.Message}");
        throw;
      }

      // return null & others parameters as default
      return new Tuple<IGridInterruptableChargePoint, uint, CoChargePoint>(null, 0, 0);
    }

    /// <summary>
    /// Builds the type's core from the slot, the connection data, the current limits and the error
    /// delegates, then wraps it in a ChargePoint with the optional meter and completion monitoring.
    /// Returns null only for Unknown, and types not listed throw.
    /// </summary>
    private IChargePoint CreateChargePoint(uint slot, EtsChargePoint etsCp, IElectricMeter electricMeter, IChargePointCoreErrorDelegate errorCallbackDelegates, IExternalElectricMeterErrorDelegate externalElectricMeterErrorDelegate)
    {
      // Completion monitoring exists only for a positive time. For example, 500 mA and 10 minutes
      // pass a 500 mA threshold and a 10-minute span, while 0 minutes gives null.
      var chargingCompletedMonitoring = etsCp.ChargingCompletedTimeMinutes > 0
                                        ? new ChargingCompletedMonitoring(
                                                                          new CurrentValue(etsCp.ChargingCompletedThresholdMilliAmpere, CurrentUnit.MilliAmpere),
                                                                          TimeSpan.FromMinutes(etsCp.ChargingCompletedTimeMinutes),
                                                                          slot)
                                        : null;

      // Minimum and maximum load current are converted to double and given in amperes.
      var currentLimits = new CurrentLimits(new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMinAmpere), CurrentUnit.Ampere),
                                            new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMaxAmpere), CurrentUnit.Ampere));

      switch (etsCp.ChargePointType)
      {
        case ChargePointType.Unknown:
          return null;
        case ChargePointType.abbEvLunicProS_V3_10_16:
        case ChargePointType.abbEvLunicProM_V1_11:
          // Constructor forms differ by transport. IP types pass the endpoint and the client ID,
          // while serial types pass only the ID, some as the raw byte and some cast to
          // ModbusIndividualAddress.
          IChargePointCore chargePointCoreAbb = new ChargePointABB(new ChargePointParameters(slot, etsCp.ChargePointModbusIpEndPoint, etsCp.ModbusClientId, currentLimits, errorCallbackDelegates));
          return new ChargePoint(chargePointCoreAbb, electricMeter, chargingCompletedMonitoring: chargingCompletedMonitoring);

        case ChargePointType.abbTerraAc:
          IChargePointCore chargePointCoreAbbTerra = new ChargePointAbbTerraAc(new ChargePointParameters(slot, (ModbusIndividualAddress)etsCp.ModbusClientId, currentLimits, errorCallbackDelegates));
          return new ChargePoint(chargePointCoreAbbTerra, electricMeter, chargingCompletedMonitoring: chargingCompletedMonitoring);

        case ChargePointType.ablEMH1_1W2201:
        case ChargePointType.ablEMH1_1W1121:
        case ChargePointType.ablEMH1_1W2221:
        case ChargePointType.ablEMH1_basic_1W2208:
          IChargePointCore chargePointCoreABL = new ChargePointABL(new ChargePointParameters(slot, etsCp.ModbusClientId, currentLimits, errorCallbackDelegates));
          return new ChargePoint(chargePointCoreABL, electricMeter, chargingCompletedMonitoring: chargingCompletedMonitoring);

        case ChargePointType.ebeeAll_V5_12:
          IChargePointCore chargePointCoreEBee = new ChargePointEbee(new ChargePointParameters(slot, etsCp.ChargePointModbusIpEndPoint, etsCp.ModbusClientId, currentLimits, errorCallbackDelegates));
          return new ChargePoint(chargePointCoreEBee, electricMeter, chargingCompletedMonitoring: chargingCompletedMonitoring);

        case ChargePointType.kebaKeContactP30CSeries_V3_10_16:
        case ChargePointType.kebaKeContactP30XSeries_V1_11:
          IChargePointCore chargePointCoreKeba = new ChargePointKeba(new ChargePointParameters(slot, etsCp.ChargePointModbusIpEndPoint, etsCp.ModbusClientId, currentLimits, errorCallbackDelegates));
          return new ChargePoint(chargePointCoreKeba, electricMeter, chargingCompletedMonitoring: chargingCompletedMonitoring);

        case ChargePointType.mennekesAmtronXtra:
          // The temperature limits pair the configured warning value minus one with the value
          // itself.
          var temperatureWarning = new TemperatureValue(Convert.ToDouble(etsCp.TemperatureWarning), TemperatureUnit.DegCelsius);
          var temperatureWarningLimits = new TemperatureWarningLimits(temperatureWarning - 1, temperatureWarning);
          IChargePointCore chargePointCoreMennekes_AmtronXtra = new ChargePointMennekes_XtraPremium(new ChargePointParameters(slot,
                                                                                                    etsCp.ChargePointModbusIpEndPoint,
                                                                                                    etsCp.ModbusClientId,
                                                                                                    currentLimits,
                                                                                                    temperatureWarningLimits,
                                                                                                    errorCallbackDelegates));
          return new ChargePoint(chargePointCoreMennekes_AmtronXtra, electricMeter, chargingCompletedMonitoring: chargingCompletedMonitoring);

        case ChargePointType.mennekesAmtronPremium:
          var temperatureWarningAmtronPremium = new TemperatureValue(Convert.ToDouble(etsCp.TemperatureWarning), TemperatureUnit.DegCelsius);
          var temperatureWarningLimitsAmtronPremium = new TemperatureWarningLimits(temperatureWarningAmtronPremium - 1, temperatureWarningAmtronPremium);
          IChargePointCore chargePointCoreMennekes_AmtronPremium = new ChargePointMennekes_XtraPremium(new ChargePointParameters(slot,
                                                                                                       etsCp.ChargePointModbusIpEndPoint,
                                                                                                       etsCp.ModbusClientId,
                                                                                                       currentLimits,
                                                                                                       temperatureWarningLimitsAmtronPremium,
                                                                                                       errorCallbackDelegates));
          return new ChargePoint(chargePointCoreMennekes_AmtronPremium, electricMeter, chargingCompletedMonitoring: chargingCompletedMonitoring);

        case ChargePointType.mennekesAmtronProfessional_V_5_12:
        case ChargePointType.mennekesAmtronChargeControl11:
        case ChargePointType.mennekesAmtronChargeControl11C2:
          IChargePointCore chargePointCoreMennekes_AmtronProfessional = new ChargePointMennekes_Professional(new ChargePointParameters(slot,
                                                                                                             etsCp.ChargePointModbusIpEndPoint,
                                                                                                             etsCp.ModbusClientId,
                                                                                                             currentLimits,
                                                                                                             errorCallbackDelegates));
          return new ChargePoint(chargePointCoreMennekes_AmtronProfessional, electricMeter, chargingCompletedMonitoring: chargingCompletedMonitoring);

        case ChargePointType.mennekesAmedioProfessional_V_5_12:
          IChargePointCore chargePointCoreMennekes_AmedioProfessional = new ChargePointMennekes_Professional(new ChargePointParameters(slot,
                                                                                                             etsCp.ChargePointModbusIpEndPoint,
                                                                                                             etsCp.ModbusClientId,
                                                                                                             currentLimits,
                                                                                                             errorCallbackDelegates));
          return new ChargePoint(chargePointCoreMennekes_AmedioProfessional, electricMeter, chargingCompletedMonitoring: chargingCompletedMonitoring);

        case ChargePointType.mennekesAmtronCompact:
          IChargePointCore chargePointCoreMennekes_AmtronCompact = new ChargePointMennekesAmtronCompact(new ChargePointParameters(slot, (ModbusIndividualAddress)etsCp.ModbusClientId, currentLimits, errorCallbackDelegates));
          return new ChargePoint(chargePointCoreMennekes_AmtronCompact, electricMeter, chargingCompletedMonitoring: chargingCompletedMonitoring);

        case ChargePointType.stoehrBaseLineRTU:
        case ChargePointType.stoehrDesignLineRTU:
        case ChargePointType.stoehrDesignTowerRTU:
          IChargePointCore chargePointCoreStoehr = new ChargePointStoehr(new ChargePointParameters(slot, etsCp.ModbusClientId, currentLimits, errorCallbackDelegates));
          // This case and one later serial case are the only ones given the external meter error
          // delegate. All other types receive only the core error callbacks.
          return new ChargePoint(chargePointCoreStoehr, electricMeter, chargingCompletedMonitoring: chargingCompletedMonitoring, externalElectricMeterErrorDelegate: externalElectricMeterErrorDelegate);

        case ChargePointType.heidelbergEnergyControl:
          var temperatureWarningHeidelbergEnergyControl = new TemperatureValue(Convert.ToDouble(etsCp.TemperatureWarning), TemperatureUnit.DegCelsius);
          var temperatureWarningLimitsHeidelbergEnergyControl = new TemperatureWarningLimits(temperatureWarningHeidelbergEnergyControl - 1, temperatureWarningHeidelbergEnergyControl);
          IChargePointCore chargePointCoreHeidelbergEnergyControl = new ChargePointHeidelbergEnergyControl(new ChargePointParameters(slot,
                                                                                                           etsCp.ModbusClientId,
                                                                                                           currentLimits,
                                                                                                           temperatureWarningLimitsHeidelbergEnergyControl,
                                                                                                           errorCallbackDelegates));
          return new ChargePoint(chargePointCoreHeidelbergEnergyControl, electricMeter, chargingCompletedMonitoring: chargingCompletedMonitoring);

        case ChargePointType.heidelbergConnectHome:
          var temperatureWarningHeidelbergConnectHome = new TemperatureValue(Convert.ToDouble(etsCp.TemperatureWarning), TemperatureUnit.DegCelsius);
          var temperatureWarningLimitsHeidelbergConnectHome = new TemperatureWarningLimits(temperatureWarningHeidelbergConnectHome - 1, temperatureWarningHeidelbergConnectHome);
          IChargePointCore chargePointCoreHeidelbergConnectHome = new ChargePointHeidelbergConnectHome(new ChargePointParameters(slot,
                                                                                                       etsCp.ChargePointModbusIpEndPoint,
                                                                                                       etsCp.ModbusClientId,
                                                                                                       currentLimits,
                                                                                                       temperatureWarningLimitsHeidelbergConnectHome,
                                                                                                       errorCallbackDelegates));
          return new ChargePoint(chargePointCoreHeidelbergConnectHome, electricMeter, chargingCompletedMonitoring: chargingCompletedMonitoring);

        case ChargePointType.alfenEveSingleSLine:
        case ChargePointType.alfenEveSingleProLine:
        case ChargePointType.alfenEveDoubleProLine:
          var temperatureWarningAlfen = new TemperatureValue(Convert.ToDouble(etsCp.TemperatureWarning), TemperatureUnit.DegCelsius);
          var temperatureWarningLimitsAlfen = new TemperatureWarningLimits(temperatureWarningAlfen - 1, temperatureWarningAlfen);
          // Goes through the controller for the endpoint, so slots at one endpoint share one
          // controller that creates each charge point. The phase rotation is fixed to L123.
          return GetMultiPointInstance(etsCp.ChargePointModbusIpEndPoint, ip => new MultiChargePointAlfen(ip))
            .CreateInstance(new ChargePointParameters(slot,
                                                      (ModbusIndividualAddress)etsCp.ModbusClientId,
                                                      currentLimits,
                                                      temperatureWarningLimitsAlfen,
                                                      errorCallbackDelegates),
                            PhaseRotation.L123,
                            electricMeter,
                            chargingCompletedMonitoring);

        case ChargePointType.eweGoWallboxSmartLight:
        case ChargePointType.eweGoWallboxSmart:
          IChargePointCore chargePointCoreEweGoSmart = new ChargePointEweGoSmart(new ChargePointParameters(slot, etsCp.ChargePointModbusIpEndPoint, etsCp.ModbusClientId, currentLimits, errorCallbackDelegates));
          return new ChargePoint(chargePointCoreEweGoSmart, electricMeter, chargingCompletedMonitoring: chargingCompletedMonitoring);

        case ChargePointType.schneiderEvLinkWallboxG4Smart:
          IChargePointCore chargePointCoreSchneiderEvLinkWallbox = new ChargePointSchneiderEvLink(new ChargePointParameters(slot, etsCp.ChargePointModbusIpEndPoint, etsCp.ModbusClientId, currentLimits, errorCallbackDelegates));
          return new ChargePoint(chargePointCoreSchneiderEvLinkWallbox, electricMeter, chargingCompletedMonitoring: chargingCompletedMonitoring);

        case ChargePointType.schrackIChargeCionHome:
        case ChargePointType.schrackIChargeCionSemipublic:
          IChargePointCore chargePointCoreSchrackIChargeCion = new ChargePointSchrackIChargeCion(new ChargePointParameters(slot, (ModbusIndividualAddress)etsCp.ModbusClientId, currentLimits, errorCallbackDelegates));
          return new ChargePoint(chargePointCoreSchrackIChargeCion, electricMeter, chargingCompletedMonitoring: chargingCompletedMonitoring, externalElectricMeterErrorDelegate: externalElectricMeterErrorDelegate);

        case ChargePointType.schrackIChargeCionPro:
          IChargePointCore chargePointCoreSchrackIChargeCionPro = new ChargePointSchrackIChargeCionPro(new ChargePointParameters(slot, etsCp.ChargePointModbusIpEndPoint, etsCp.ModbusClientId, currentLimits, errorCallbackDelegates));
          return new ChargePoint(chargePointCoreSchrackIChargeCionPro, electricMeter, chargingCompletedMonitoring: chargingCompletedMonitoring);

        case ChargePointType.goeChargerGemini:
        case ChargePointType.goeChargerGeminiFlex:
        case ChargePointType.goeChargerHomeFix:
        case ChargePointType.goeChargerHomePlus:
          // These types always use unit ID 1 and ignore the configured client ID. Their IP check
          // claims the whole address.
          IChargePointCore chargePointCoreGeminiFlex = new ChargePointGoeChargerGeminiFlex(new ChargePointParameters(slot, etsCp.ChargePointModbusIpEndPoint, 1, currentLimits, errorCallbackDelegates));
          return new ChargePoint(chargePointCoreGeminiFlex, electricMeter, chargingCompletedMonitoring: chargingCompletedMonitoring);

        default:
          throw new ArgumentOutOfRangeException();
      }
    }

    /// <summary>
    /// Objects that are always marked active for each slot, whatever the predicate says.
    /// </summary>
    public static readonly List<CoChargePoint> WebPageCOs = new List<CoChargePoint>
    {
      CoChargePoint.CoStatusChargePointSerialNumber,
      CoChargePoint.CoStatusErrorActive,
      CoChargePoint.CoStatusLastErrorMessage,
      CoChargePoint.CoStatusErrorMessage1,
      CoChargePoint.CoStatusErrorMessage2,
      CoChargePoint.CoStatusErrorMessage3,
      CoChargePoint.CoStatusErrorMessage4,
      CoChargePoint.CoStatusChargePointState,
      CoChargePoint.CoStatusChargePointFirmwareVersion
    };

    /// <summary>
    /// Collects the absolute numbers of the slot's active objects: each enum value plus the slot
    /// offset, kept when listed in WebPageCOs or accepted by the predicate. Example: offset 50 and
    /// value 62 are tested and stored as 112.
    /// </summary>
    private List<uint> GetActiveChargePointCo(uint coNumberOffset)
    {
      var coActiveList = new List<uint>();

      foreach (CoChargePoint value in Enum.GetValues(typeof(CoChargePoint)))
      {
        if (WebPageCOs.Contains(value) || _isCoActivePredicate((uint) value + coNumberOffset))
        {
          coActiveList.Add((uint) value + coNumberOffset);
          Logger.Debug($"     active CO found: {(uint) value + coNumberOffset} ({value:G})");
        }
      }

      return coActiveList;
    }
  }
}
