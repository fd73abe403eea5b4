using System;
using log4net;

namespace HardwareComponentsShared.Interfaces
{
    /// <summary>
    /// Öffentliche Schnittstelle des ModbusConnector: hält die Verbindung eines Clients
    /// (IModbusConnectorClient) aufrecht und versucht bei Fehlern erneut zu verbinden.
    /// </summary>
    public interface IModbusConnector : IDisposable
    {
        void SetClient(IModbusConnectorClient client);
        void SetLogger(ILog logger);
        bool StartConnecting();
        void ConnectionErrorOccurred();
    }
}
