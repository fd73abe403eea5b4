using System;

namespace LoadManagement.Events
{
    /// <inheritdoc />
    public class SmartMeterHeartbeatEventArgs : EventArgs
    {
    }
}
