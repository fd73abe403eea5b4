using CyvaBex.Messages;
using System;

namespace CyvaBex
{
    interface IConnection : IDisposable
    {

        /// <summary>
        /// Event for full messages from ISCApp
        /// </summary>
        event RequestReceived OnRequestReceived;

        /// <summary>
        /// Event for full messages from ISCApp
        /// </summary>
        event StatusReceived OnStatusReceived;

        /// <summary>
        /// Sends a message to the ISCApp
        /// </summary>
        /// <param name="obj"></param>
        void Send(object obj);

        /// <summary>
        /// Sends a message to the ISCApp
        /// </summary>
        /// <param name="msg"></param>
        void SendMsg(string msg);

        /// <summary>
        /// Local UDP port the connection listens on, assigned by the OS.
        /// </summary>
        int ReceivePort { get; }

        /// <summary>
        /// Sends the request and blocks until a response with the same Id arrives. Throws
        /// TimeoutException if none comes in time.
        /// </summary>
        Response SendAndReceive(Request request);

        /// <summary>
        /// Close connection to iscApp.
        /// </summary>
        void Stop();
    }
}
