/*
 * Immutable settings for a Modbus TCP master: the device endpoint and whether slave busy replies
 * consume the transport retry count.
 */
using System.Net;

namespace ModbusCommunicationManager.Settings
{
    public class ModbusIpSettings
    {
        public ModbusIpSettings(IPEndPoint ipEndPoint, bool slaveBusyRetryCount = false)
        {
            ModbusEndPoint = ipEndPoint;
            SlaveBusyRetryCount = slaveBusyRetryCount;
        }

        public IPEndPoint ModbusEndPoint { get; }
        public bool SlaveBusyRetryCount { get; }
    }
}
