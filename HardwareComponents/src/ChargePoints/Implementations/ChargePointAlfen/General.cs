/*
 * Reads device-wide Modbus holding registers through a register provider, always addressing the
 * fixed unit address 200, and publishes serial number, firmware version and internal temperature
 * as events. Polling is opt-in: PrepareBeforeConnection registers a read job with the scheduler
 * only for events that already have subscribers at that moment, so handlers must be attached
 * before it is called. Text registers are decoded as up to two characters each, high byte first,
 * up to a terminating register, while the temperature comes from a two-register float. Failed
 * reads are logged and skipped without raising an event. CheckChargePointAvailability instead
 * throws when its register block cannot be read.
 */
using System;
using System.Linq;
using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponentsShared;
using HardwareComponentsShared.DataTypes;
using HardwareComponentsShared.Events;
using HardwareComponentsShared.Exceptions;
using log4net;
using Schedulers;
using UnitValues;

namespace HardwareComponents.ChargePoints.Implementations.ChargePointAlfen
{
    public class General : IChargePointAlfenGeneral, IDisposable
    {
        private ILog _logger;
        private IMultiChargePointRegisterProvider _multiChargePointRegisterProvider;

        public event EventHandler<SerialNumberEventArgs> SerialNumberChanged;
        public event EventHandler<FirmwareVersionEventArgs> FirmwareVersionChanged;
        public event EventHandler<TemperatureEventArgs> InternalTemperatureChanged;

        public General(IMultiChargePointRegisterProvider multiChargePointRegisterProvider, ILog logger)
        {
            _multiChargePointRegisterProvider = multiChargePointRegisterProvider;
            _logger = logger;
            // Fixed here rather than taken from parameters, so every instance talks to the same
            // unit address.
            ClientId = new ModbusIndividualAddress(200);
        }

        public ModbusIndividualAddress ClientId { get; }

        public void SetLogger(ILog logger) => _logger = logger;

        /// <summary>
        /// Passes 20 seconds for the firmware and serial reads and 5 seconds for temperature. An
        /// event with no handler at this point gets no job, and subscribing later does not add one.
        /// </summary>
        public void PrepareBeforeConnection(IScheduler scheduler)
        {
            if (FirmwareVersionChanged != null)
                scheduler.Add(ReadFirmwareVersion, TimeSpan.FromSeconds(20.0));
            if (SerialNumberChanged != null)
                scheduler.Add(ReadSerialNumber, TimeSpan.FromSeconds(20.0));
            if (InternalTemperatureChanged != null)
                scheduler.Add(ReadInternalTemperature, TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Reads the same 17-register block as the firmware version, but with the provider's
        /// debug-logging exception handler. It treats a null result as an unidentifiable device and
        /// throws.
        /// </summary>
        public void CheckChargePointAvailability()
        {
            const ushort registryAddress = 0x007B; // 123-139
            var result = _multiChargePointRegisterProvider.ReadHoldingRegisters(
                (byte)ClientId,
                registryAddress, 
                17, // register 123-139
                _multiChargePointRegisterProvider.DebugLogClientReadException
                );
            if (result == null)
                throw new ComponentNotIdentifiableException("Charge point not identifiable");
        }

        /// <summary>
        /// Decodes one register into up to two characters. Example: 0x4142 gives "AB" and 0x4100
        /// gives "A". Both 0xFFFF and any value with a zero high byte, such as 0x0041, give "" even
        /// if the low byte is set.
        /// </summary>
        private string ConvertHexValueToString(ushort value)
        {
            if (value == 0xFFFF)
                return "";
            var firstByte= (byte)((value & 0xFF00) >> 8);
            if (firstByte == 0)
                return "";
            var firstChar = char.ConvertFromUtf32(firstByte);
            var secondByte = (byte) (value & 0x00FF);
            if (secondByte == 0)
                return firstChar;
            var secondChar = Convert.ToChar(secondByte).ToString();
            return firstChar + secondChar;
        }

        private void ReadSerialNumber()
        {
            const ushort registryAddress = 0x009D; // 157-167
            var result = _multiChargePointRegisterProvider.ReadHoldingRegisters(
                (byte)ClientId, 
                registryAddress, 
                11,  
                _multiChargePointRegisterProvider.HandleClientReadException
                );
            if (result == null)
            {
                _logger.Error($"Can't read serial number");
                return;
            }

            // TakeWhile stops at the first register equal to 0 or 0xFFFF. For example, [0x4142,
            // 0x4300, 0x0000, 0x4445] yields "ABC". An empty result is published as "-" so
            // subscribers never receive an empty serial number.
            var serialNumber = string.Join("",
                result.ToArray()
                    .TakeWhile(arg => arg != 0x0 && arg != 0xFFFF)
                    .Select(ConvertHexValueToString));
            OnSerialNumberChanged(new SerialNumberEventArgs(serialNumber.Length == 0 ? "-" : serialNumber));
        }

        private void ReadFirmwareVersion()
        {
            const ushort registryAddress = 0x007B; // 123-139
            var result = _multiChargePointRegisterProvider.ReadHoldingRegisters(
                (byte)ClientId, 
                registryAddress,
                17,  
                _multiChargePointRegisterProvider.HandleClientReadException
                );
            if (result == null)
            {
                _logger.Error($"Can't read firmware version");
                return;
            }

            var firmwareVersion = string.Join("",
                result.ToArray()
                    .TakeWhile(arg => arg != 0x0 && arg != 0xFFFF)
                    .Select(ConvertHexValueToString));
            // Uses the same decoding as the serial number; an empty string becomes "-" before it
            // is wrapped in FirmwareVersion.
            OnFirmwareVersionChanged(new FirmwareVersionEventArgs(new FirmwareVersion(firmwareVersion.Length == 0 ? "-" : firmwareVersion)));
        }

        private void ReadInternalTemperature()
        {
            const ushort registryAddress = 0x044E; // 1102-1103
            var result = _multiChargePointRegisterProvider.ReadHoldingRegisters(
                (byte)ClientId,
                registryAddress, 
                2, // Two registers to read
                _multiChargePointRegisterProvider.HandleClientReadException);
            if (result == null)
            {
                _logger.Error("Can't read internal temperature");
                return;
            }
            // Combines the two registers into one float taken as degrees Celsius. A NaN result is
            // still published; the adapter's warning handler discards it.
            TemperatureValue value = new DegCelsius(
                Helper.FromRegistryValueToFloat(result));
            OnInternalTemperatureChanged(new TemperatureEventArgs(value));
        }

        protected virtual void OnSerialNumberChanged(SerialNumberEventArgs args) => SerialNumberChanged?.Invoke(this, args);
        protected virtual void OnFirmwareVersionChanged(FirmwareVersionEventArgs args) => FirmwareVersionChanged?.Invoke(this, args);
        protected virtual void OnInternalTemperatureChanged(TemperatureEventArgs args) => InternalTemperatureChanged?.Invoke(this, args);

        /// <summary>
        /// Clears both fields, so scheduled reads must not run after Dispose, because they
        /// dereference the provider and logger.
        /// </summary>
        public void Dispose()
        {
            _multiChargePointRegisterProvider = null;
            _logger = null;
        }
    }
}
