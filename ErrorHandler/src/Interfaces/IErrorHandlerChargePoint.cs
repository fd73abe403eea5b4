using ErrorHandler.Events;
using System;

namespace ErrorHandler.Interfaces
{
    /// <summary>
    /// Combines the charge point and meter error APIs and adds change events for the last error,
    /// the active state and the LED code.
    /// </summary>
    public interface IErrorHandlerChargePoint : IErrorHandlerChargePointCore, IErrorHandlerExternalElectricMeter
    {
        event EventHandler<LastErrorEventArgs> LastErrorChanged;
        event EventHandler<ErrorCurrentlyActiveEventArgs> ErrorCurrentlyActiveChanged;
        event EventHandler<LedCodeEventArgs> LedCodeChanged;

        /// <summary>
        /// Events are raised only after this call, so handlers should be attached before calling
        /// it.
        /// </summary>
        void StartEventing();

        /// <summary>This will trigger load management invalid current led pattern and user notification error being set.</summary>
        void SetLoadManagementInvalidCurrentError();
        /// <summary>This will clear load management invalid current led pattern and user notification error.</summary>
        void UnsetLoadManagementInvalidCurrentError();
    }
}
