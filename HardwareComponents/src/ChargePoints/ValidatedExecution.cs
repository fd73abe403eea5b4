/*
 * Carries one result through a chain of steps: a nullable struct ResultValue, a Valid flag that
 * starts true, and an ErrorMessage that only Failure sets, at the same time as it clears Valid.
 * IsSuccess is true only for a non-null handler whose Valid is set. Disposal, explicit or from the
 * finalizer, clears the result and message once, guarded by _disposedValue.
 */
using System;

namespace HardwareComponents.ChargePoints
{
    public class ValidatedExecution<TResult> : IDisposable where TResult : struct
    { 
        private bool _disposedValue;
        public bool Valid { get; set; } = true;
        public TResult? ResultValue { get; set; }
        public string ErrorMessage { get; private set; }

        public static Func<ValidatedExecution<TResult>, bool> IsSuccess = x => x != null && x.Valid; // A delegate to act as an ExecutionType testing function

        //finalize
        ~ValidatedExecution()
        {
            Dispose(false);
        }

        public void Failure(string msg)
        {
            Valid = false;
            ErrorMessage = msg;
        }
 
        //free managed and unmanaged objects
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposedValue)
                return;
            ResultValue = null;
            ErrorMessage = null;
            _disposedValue = true;
        }
    }
}
