using System;

namespace HardwareComponents.ChargePoints
{
    /// <summary>
    /// Every Init overload returns a new instance that is valid unless its init handler throws.
    /// </summary>
    public static class ValidatedExecutionHandler
    {
        /// <summary>
        /// Initialize a validated execution type
        /// </summary>
        /// <typeparam name="TResult">The type you want as the result of the ops</typeparam>
        /// <returns>ValidatedExecution type of TResult</returns>
        public static ValidatedExecution<TResult> Init<TResult>() where TResult : struct
        {
            return new ValidatedExecution<TResult>();
        }

        /// <summary>
        /// Initialize a validated execution type
        /// </summary>
        /// <typeparam name="TResult">The type you want to be the result of the ops</typeparam>
        /// <param name="initHandler">The initialization function</param>
        /// <returns>ValidatedExecution type of TResult</returns>
        public static ValidatedExecution<TResult> Init<TResult>(Action<ValidatedExecution<TResult>> initHandler) where TResult : struct
        {
            var handler = new ValidatedExecution<TResult>();
            try
            {
                // A null initHandler leaves a valid instance with no result.
                initHandler?.Invoke(handler);
            }
            catch (Exception ex)
            {
                // Exceptions never escape; only the message is kept, the stack trace is lost.
                handler.Failure("Init failed with exception = " + ex.Message);
            }
            return handler;
        }

        /// <summary>
        /// Initialize a validated execution type
        /// </summary>
        /// <typeparam name="TInput">The param you want to pass to the initialization function</typeparam>
        /// <typeparam name="TResult">The type you want to be the result of the ops</typeparam>
        /// <param name="initHandler">The initialization function</param>
        /// <param name="param">Param to be passed to the function</param>
        /// <returns>ValidatedExecution type of TResult</returns>
        public static ValidatedExecution<TResult> Init<TInput, TResult>(Action<ValidatedExecution<TResult>, TInput> initHandler, TInput param) where TResult : struct
        {
            var handler = new ValidatedExecution<TResult>();
            try
            {
                // Follows the same rules as the single-argument overload: a null handler leaves a
                // valid instance, and an exception becomes a failure.
                initHandler?.Invoke(handler, param);
            }
            catch (Exception ex)
            {
                handler.Failure("Init failed with exception = " + ex.Message);
            }
            return handler;
        }
    }
}
