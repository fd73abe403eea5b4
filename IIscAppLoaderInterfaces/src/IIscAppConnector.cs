using System.Net;

namespace IIscAppLoaderInterfaces
{
    /// <summary>
    /// What the host offers an app: the KNX communication objects and ETS parameters of the
    /// connector, and the device's hardware.
    /// </summary>
    public interface IIscAppConnector
    {
        void WriteValue(uint coId, object value);
        DataPointType GetCoDpt(uint coId);
        bool IsCoActive(uint coId);
        IPAddress GetIpParameter(uint num);
        int GetNumberParameter(uint num);
        string GetTextParameter(uint num);
        void SetRunLedCode(int count);
        void TriggerTrafficLed();
        void SendValueReadRequest(uint coId);
        void SetRS485Termination(bool terminationActive);
        void SetDnsServer(IPAddress ipAddress);
        bool ResetUsbConfiguration();
        bool IsSdCardPresent { get; }
        string SdCardPath { get; }
        string ConfigRootPath { get; }
        bool IsSerialPortPresent { get; }
        string SerialPortName { get; }
        bool IsRunningOnIseSmartConnect { get; }
    }

    /// <summary>
    /// An app as the host loads it: the class &lt;dll name&gt;.IscApp.
    /// </summary>
    public interface IIscAppV2
    {
        void Init(IIscAppConnector iscAppConn);
        void Run();
        void Exit();
        object GetValue(uint coId, uint reqCounter);
        void OnValueReceived(uint coId, object value, uint reqCounter);
    }

    /// <summary>
    /// The older app interface, without request counters.
    /// </summary>
    public interface IIscApp
    {
        void Init(IIscAppConnector iscAppConn);
        void Run();
        void Exit();
        object GetValue(uint coId);
        void OnValueReceived(uint coId, object value);
    }
}
