/*
 * Declares what a Modbus client exposes: starting and stopping polling, re-creating IP
 * connections, checking availability, reporting connection changes, and setting or clearing its
 * not-reachable, wrong-component and connected states.
 */
using HardwareComponentsShared.Events;

namespace HardwareComponentsShared.Interfaces
{
    public interface IModbusConnectorClient
    {
        void ReInitIpConnections();

        void CheckComponentAvailability();

        void StartPolling();

        void StopPolling();

        void CallOnConnectedChanged(ConnectedEventArgs.ConnectedState connectionState);

        void SetNotReachableError();

        void UnsetNotReachableError();

        void SetWrongComponentError();

        void UnsetWrongComponentError();

        void SetConnected(bool isConnected);
    }
}
