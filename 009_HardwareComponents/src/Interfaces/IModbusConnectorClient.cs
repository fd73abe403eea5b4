using HardwareComponents.Events.ChargePoints;

namespace HardwareComponents.Interfaces
{
    /// <summary>
    /// Callbacks a Modbus connector uses to drive a component's connection, polling and
    /// reachability error states.
    /// </summary>
    public interface IModbusConnectorClient
    {
        void CallReInitModbusConnection();

        void CallCheckAvailability();

        void CallStartPolling();

        void CallStopPolling();

        void CallOnConnectedChanged(ConnectedEventArgs.ConnectedState connectionState);

        void SetNotReachableError();

        void UnsetNotReachableError();

        void SetWrongComponentError();

        void UnsetWrongComponentError();

        void SetConnected(bool isConnected);
    }
}
