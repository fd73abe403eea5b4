/*
 * Event payload with no data; the raised event itself is the signal.
 */
using System;

namespace DLM.Events
{
    public class SmartMeterHeartbeatEventArgs : EventArgs
    {
        public SmartMeterHeartbeatEventArgs()
        {}
    }
}
