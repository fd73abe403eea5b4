/*
 * Declares the device-wide part of an Alfen charge point: serial number, firmware and temperature
 * events, scheduler setup, an availability check, the Modbus client address, and logger injection.
 */
using HardwareComponents.Events.ChargePoints;
using HardwareComponentsShared.Events;
using Schedulers;
using System;
using HardwareComponentsShared;

namespace HardwareComponents.Interfaces.ChargePoints
{
    public interface IChargePointAlfenGeneral : IDisposable
    {
        #region Events and delegates

        event EventHandler<SerialNumberEventArgs> SerialNumberChanged;
        event EventHandler<FirmwareVersionEventArgs> FirmwareVersionChanged;
        event EventHandler<TemperatureEventArgs> InternalTemperatureChanged;

        #endregion

        #region Methods

        /// <summary>
        /// In SocketSpecific, the method of this name schedules some polls only for events that
        /// already have handlers, so subscriptions should come before this call.
        /// </summary>
        void PrepareBeforeConnection( IScheduler scheduler );
        void CheckChargePointAvailability();

        ModbusIndividualAddress ClientId { get; }
        void SetLogger(log4net.ILog logger);

        #endregion
    }
}
