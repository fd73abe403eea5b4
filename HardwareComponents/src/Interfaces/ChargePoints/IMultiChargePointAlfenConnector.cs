/*
 * Handles a Modbus connection with the same init, start and stop sequence as IChargePointCore, and
 * exposes Connected both as a property and as ConnectedChanged. SignalDispose is keyed by
 * ModbusIndividualAddress, the type IChargePointCore exposes as ClientId.
 */
using System;
using ModbusCommunicationManager;
using ModbusCommunicationManager.Interfaces;
using HardwareComponentsShared;
using HardwareComponentsShared.DataTypes;
using HardwareComponentsShared.Events;

namespace HardwareComponents.Interfaces.ChargePoints
{
    public interface IMultiChargePointAlfenConnector
    {
        event EventHandler<ConnectedEventArgs> ConnectedChanged;

        void InitModbusConnection(IModbusCommunicationManager commManager);
        void StartConnecting();
        void StopConnecting();

        void SignalDispose(ModbusIndividualAddress clientId);
        bool Connected { get; }
    }
}
