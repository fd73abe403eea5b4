/*
 * Event data reporting a connection state, built either from the enum or from a bool.
 */
using System;

namespace HardwareComponentsShared.Events
{
    public class ConnectedEventArgs : EventArgs
    {
        public enum ConnectedState
        {
            Connected,
            Disconnected
        }

        public ConnectedEventArgs(ConnectedState value)
        {
            Value = value;
        }

        public ConnectedEventArgs(bool value)
        {
            // true maps to Connected and false to Disconnected.
            Value = value ? ConnectedState.Connected : ConnectedState.Disconnected;
        }

        public ConnectedState Value { get; }
    }
}
