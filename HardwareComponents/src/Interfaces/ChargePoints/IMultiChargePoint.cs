/*
 * Two contracts for a Modbus device that hosts several charge points behind one IP endpoint.
 * IMultiChargePoint builds an IChargePoint from parameters, wiring in phase rotation, an electric
 * meter and completion monitoring. IMultiChargePointRegisterProvider gives instances register
 * reads and writes plus error reporting, each keyed by a one-byte client address.
 */
using System;
using HardwareComponents.ChargePoints;
using HardwareComponents.Interfaces.ElectricMeters;
using ModbusCommunicationManager.Interfaces;
using System.Net;
using HardwareComponentsShared.DataTypes;
using HardwareComponents.ChargePoints.Implementations;
using HardwareComponents.Events.ChargePoints;
using HardwareComponentsShared.Events;
using Schedulers;
using ErrorHandler;
using ErrorHandler.Errors;

namespace HardwareComponents.Interfaces.ChargePoints
{
    public interface IMultiChargePoint
    {
        IChargePoint CreateInstance(ChargePointParameters p,
            PhaseRotation phaseRotation,
            IElectricMeter electricMeter,
            IChargingCompletedMonitoring chargingCompletedMonitoring);
        IPEndPoint ModbusIPEndPoint { get; }
    }

    public interface IMultiChargePointRegisterProvider
    {
        /// <summary>
        /// logError defaults to true, so a caller must pass false explicitly to skip logging for
        /// that error.
        /// </summary>
        void HandleClientChargerError(byte clientAddress, ErrorToOperationRelationship relation,
            FunctionSpecificErrors chargePointError,
            ushort register, bool logError = true);

        void HandleClientChargerSpecificError(byte clientAddress,
            ComponentSpecificErrorState chargePointSpecificError);

        void HandleClientReadException(byte clientAddress, ushort register, Exception ex);
        void DebugLogClientReadException(byte clientAddress, ushort register, Exception ex);
        /// <summary>
        /// Reads len holding registers starting at register for the given client. The optional
        /// callback takes client address, register and exception, matching
        /// HandleClientReadException and DebugLogClientReadException, so either can be passed as a
        /// method group.
        /// </summary>
        ushort[] ReadHoldingRegisters(byte clientAddress, ushort register,
            ushort len, Action<byte, ushort, Exception>? onClientReadExceptionCallback);
        /// <summary>
        /// Returns a bool for the write; the values go to consecutive registers starting at
        /// register.
        /// </summary>
        bool WriteMultipleRegisters(byte clientAddress, ushort register, ushort[] value);
    }
}
