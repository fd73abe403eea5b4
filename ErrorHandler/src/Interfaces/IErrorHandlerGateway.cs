/*
 * Gateway error handling: startup errors, paired set/unset calls for smart meter timeout,
 * overcurrent and per-slot invalid current, and events for error text, active state, LED code and
 * slot changes.
 */
using ErrorHandler.Errors;
using ErrorHandler.Events;
using System;

namespace ErrorHandler.Interfaces
{
    public enum InitialState
    {
        NoError = 0,
        HasInitializationError
    }
    public interface IErrorHandlerGateway
    {
        /// <summary>
        /// Returns whether an initialization error is present when eventing starts.
        /// </summary>
        InitialState StartEventing();

        void SetInitializationError(InitializationErrors error);

        void SetDlmSmartMeterTimeout();
        void UnsetDlmSmartMeterTimeout();

        void SetLoadManagementInvalidCurrent(UInt32 slot);
        void UnsetLoadManagementInvalidCurrent(UInt32 slot);

        void SetOvercurrent();
        void UnsetOvercurrent();

        event EventHandler<LastErrorEventArgs> LastErrorChanged;
        event EventHandler<ErrorCurrentlyActiveEventArgs> ErrorCurrentlyActiveChanged;
        event EventHandler<LedCodeEventArgs> LedCodeChanged;

        event EventHandler<LoadManagementInvalidCurrentEventArgs> LoadManagementInvalidCurrentChanged;
    }

}
