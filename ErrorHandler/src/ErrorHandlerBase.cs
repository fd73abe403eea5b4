using System;
using ErrorHandler.Events;
using ErrorHandler.Interfaces;

namespace ErrorHandler
{
    /// <summary>
    /// Shared state and event raising for the charge-point and gateway handlers: events fire only
    /// after eventing has started and only for the fields that changed.
    /// </summary>
    public class ErrorHandlerBase
    {
        /// <summary>
        /// Compared by value in ErrorHandlerGateway.StartEventing to decide whether an
        /// initialization error was set.
        /// </summary>
        protected static readonly ErrorState InitialErrorState = new ErrorState(false, "No Error", -1);

        /// <summary>
        /// Error state that has been signaled by the core errorhandling last.
        /// 
        /// I.e. before this state has been sent via events
        /// </summary>
        /// <remarks>
        /// In some situations e.g. for <see cref="ErrorHandlerGateway.SetInitializationError"/>, this property
        /// will also be modified outside the process in which events are signaled. This might result in events not being
        /// send in some situations.
        /// </remarks>
        protected ErrorState lastSignaledError = InitialErrorState;
        /// <summary>
        /// Guards only the compare-and-replace of lastSignaledError here; derived classes write the
        /// field under their own locks.
        /// </summary>
        private readonly object lastSignaledErrorLock = new object();

        /// <summary>
        /// Indicates if eventing has been started. Until this is the case, all error states will be collected
        /// internally, but no events will be thrown, thus the errorHandler user will not be aware of errors set in the
        /// meantime.
        /// 
        /// Only if <see cref="StartEventing"/> is called, events should be thrown. This property is the main purpose of
        /// <see cref="StartEventing"/>.
        /// </summary>
        protected bool isRunning;

        public event EventHandler<LastErrorEventArgs> LastErrorChanged;
        public event EventHandler<ErrorCurrentlyActiveEventArgs> ErrorCurrentlyActiveChanged;
        public event EventHandler<LedCodeEventArgs> LedCodeChanged;

        /// <summary>
        /// Handlers are invoked outside any lock, so a handler may call back into the error handler
        /// without blocking on it.
        /// </summary>
        protected virtual void OnLastErrorChanged(LastErrorEventArgs e)
        {
            LastErrorChanged?.Invoke(this, e);
        }

        protected virtual void OnErrorCurrentlyActiveChanged(ErrorCurrentlyActiveEventArgs e)
        {
            ErrorCurrentlyActiveChanged?.Invoke(this, e);
        }

        protected virtual void OnLedCodeChanged(LedCodeEventArgs e)
        {
            LedCodeChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Sets new last signaled error state. Events will only be sent, if the state has changed and eventing has been started.
        /// </summary>
        /// <param name="newState">Error state to be set</param>
        protected void SetNewStateAndSignalErrorOnChange(ErrorState newState, ErrorHasher.ErrorHash? uniqueHash = null)
        {
            // Flags stay false while not running, so before StartEventing the state is stored
            // silently and no event fires.
            bool errorCurrentlyActiveChanged = false;
            bool errorTypeChanged = false;
            bool ledCodeChanged = false;

            lock (lastSignaledErrorLock)
            {
                if (isRunning)
                {
                    // Each of the three fields is compared on its own, so one change can raise
                    // one, two or all three events.
                    errorCurrentlyActiveChanged = !lastSignaledError.IsCurrentlyActive.Equals(newState.IsCurrentlyActive);
                    errorTypeChanged = !lastSignaledError.ErrorString.Equals(newState.ErrorString);
                    ledCodeChanged = !lastSignaledError.LedCode.Equals(newState.LedCode);
                }

                // Stored even when not running, so StartEventing later reports the latest state.
                lastSignaledError = newState;
            }

            // Events fire after the lock is released, in this order: active flag, then text, then
            // LED code.
            if (errorCurrentlyActiveChanged)
            {
                OnErrorCurrentlyActiveChanged(new ErrorCurrentlyActiveEventArgs(newState.IsCurrentlyActive, uniqueHash));
            }

            if (errorTypeChanged)
            {
                OnLastErrorChanged(new LastErrorEventArgs(newState.ErrorString));
            }

            if (ledCodeChanged)
            {
                OnLedCodeChanged(new LedCodeEventArgs(newState.LedCode));
            }
        }
    }
}
